/*
 * Prepares firmware files for a flashing run and checks KEF and PRF files through a native library
 * loaded at runtime. FirmwareOperation.Prepare checks the request with GetError and copies the
 * source, plus any KEF, into a fresh temp directory. It reads their metadata through KefPrfService
 * and may export a DLF and KEF into a keyed PRF before wrapping the result in a PreparedFirmware.
 * KefPrfService makes every native call while holding one lock and resolves its entry points on
 * first use. PreparedFirmware keeps read handles on the copied files and deletes the temp
 * directory once it is disposed and no run is active.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TallaNor.Services
{
    public static class KefPrfService
    {
        /// <summary>
        /// Guards the shared module handle and delegates below. Verify, Export and ReadPrfInfo hold
        /// it across loading and every native call.
        /// </summary>
        private static readonly object Sync = new object();
        private static IntPtr _module;
        private static InfoCall _info;
        private static VerifyCall _verify;
        private static ExportCall _export;
        private static ConvertCall _convert;
        private static ErrorCall _error;

        /// <summary>
        /// Every path argument is a NUL-terminated UTF-8 byte array built by Utf8. A return value
        /// of 0 means success and anything else is handed to Check.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int InfoCall(byte[] path, out KefInfo info);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int VerifyCall(byte[] path);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ExportCall(byte[] dlf, byte[] kef, byte[] output, uint chipId, uint maxPts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ConvertCall(byte[] prf, byte[] output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ErrorCall();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        /// <summary>
        /// Eight bytes in total: a 4-byte CRC followed by four id bytes. EnsureLoaded refuses to
        /// continue if the marshalled size differs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)] private struct KefInfo { public uint Crc; public byte Id0, Id1, Id2, Id3; }

        /// <summary>
        /// In a 32-bit process, stdcall exports are found by their decorated name, so "kef_info"
        /// with 8 argument bytes becomes "_kef_info@8". In a 64-bit process the plain name is used.
        /// stackBytes must equal 4 bytes per argument, so prf_export, with five arguments, passes
        /// 20.
        /// </summary>
        private static T Resolve<T>(string name, int stackBytes) where T : class
        {
            string decorated = IntPtr.Size == 4 ? "_" + name + "@" + stackBytes : name;
            IntPtr address = GetProcAddress(_module, decorated);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException("文件处理组件缺少接口：" + name);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }

        /// <summary>
        /// Callers must hold Sync, because this method writes the shared statics without locking.
        /// </summary>
        private static void EnsureLoaded()
        {
            // _convert is resolved last, so a load that failed partway is retried on the next
            // call.
            if (_convert != null) return;
            if (Marshal.SizeOf(typeof(KefInfo)) != 8) throw new InvalidOperationException("KEF 接口结构布局错误。");
            // The library path comes from EmbeddedCliRuntime. On failure, the Win32 error code is
            // kept in the exception.
            _module = LoadLibraryEx(EmbeddedCliRuntime.GetIapLibrary(), IntPtr.Zero, 0x1100);
            if (_module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法加载 KEF/PRF 文件处理组件。");
            _info = Resolve<InfoCall>("kef_info", 8);
            _verify = Resolve<VerifyCall>("kef_verify", 4);
            _error = Resolve<ErrorCall>("iap_getLastError", 0);
            _export = Resolve<ExportCall>("prf_export", 20);
            _convert = Resolve<ConvertCall>("prf_toDeviceImage", 8);
        }

        /// <summary>
        /// The appended '\0' gives the native side a terminated string.
        /// </summary>
        private static byte[] Utf8(string path) { return Encoding.UTF8.GetBytes(path + '\0'); }
        /// <summary>
        /// On a nonzero code, it reads the native last-error text byte by byte up to the first NUL,
        /// capped at 2048 bytes. A null pointer gives an empty message. Invalid UTF-8 falls back to
        /// the system default code page. It then throws with the operation name and the code.
        /// </summary>
        private static void Check(int code, string operation)
        {
            if (code == 0) return;
            IntPtr value = _error();
            int length = 0;
            while (value != IntPtr.Zero && length < 2048 && Marshal.ReadByte(value, length) != 0) length += 1;
            byte[] bytes = new byte[length];
            if (length > 0) Marshal.Copy(value, bytes, 0, length);
            string message;
            try { message = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { message = Encoding.Default.GetString(bytes); }
            throw new InvalidDataException(operation + "失败（" + code + "）：" + message);
        }

        /// <summary>
        /// Returns the absolute path. A blank path and a wrong extension give the same message, and
        /// the extension is compared case-insensitively.
        /// </summary>
        private static string InputPath(string path, string extension)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("请选择 " + extension + " 文件。");
            string full = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(full), extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("请选择 " + extension + " 文件。");
            if (!File.Exists(full)) throw new FileNotFoundException("所选文件不存在。", full);
            return full;
        }

        /// <summary>
        /// Requires EnsureLoaded and Sync. It reads the header info first, then runs the full
        /// check. The id is the four bytes in uppercase hex without separators, so 0x12, 0xAB,
        /// 0x00, 0x3C becomes "12AB003C".
        /// </summary>
        private static KefSummary VerifyCore(string path)
        {
            KefInfo info;
            Check(_info(Utf8(path), out info), "KEF 信息读取");
            Check(_verify(Utf8(path)), "KEF 完整校验");
            return new KefSummary { Crc = info.Crc, Id = BitConverter.ToString(new byte[] { info.Id0, info.Id1, info.Id2, info.Id3 }).Replace("-", "") };
        }

        public static KefSummary Verify(string kefPath)
        {
            lock (Sync)
            {
                string full = InputPath(kefPath, ".kef");
                // Opening with FileShare.Read stops other writers from changing the KEF while the
                // native code checks it.
                using (File.Open(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    EnsureLoaded();
                    return VerifyCore(full);
                }
            }
        }

        /// <summary>
        /// A blank kefPath exports with the default key. The PRF is written under a hidden
        /// temporary name, read back and compared with the source, and only then moved to
        /// outputPath. An existing file is never overwritten.
        /// </summary>
        public static KefSummary Export(string dlfPath, string kefPath, string outputPath)
        {
            lock (Sync)
            {
                string dlf = InputPath(dlfPath, ".dlf");
                string kef = string.IsNullOrWhiteSpace(kefPath) ? null : InputPath(kefPath, ".kef");
                if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("请选择 PRF 保存位置。");
                string output = Path.GetFullPath(outputPath);
                if (!string.Equals(Path.GetExtension(output), ".prf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("输出扩展名必须为 .prf。");
                if (File.Exists(output) || Directory.Exists(output)) throw new IOException("输出文件已存在，请使用新名称；原文件不会被覆盖。");
                // The temp file sits in the output's own directory, so the final File.Move stays
                // on the same volume.
                string temporaryOutput = Path.Combine(Path.GetDirectoryName(output), ".tx-prf-" + Guid.NewGuid().ToString("N") + ".prf");
                string temporaryDlf = Path.ChangeExtension(temporaryOutput, ".dlf");
                try
                {
                    using (File.Open(dlf, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (kef == null ? null : File.Open(kef, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        FirmwareFileInfo expected = FirmwareChecksum.ReadInfo(dlf);
                        byte[] originalImage = File.ReadAllBytes(dlf);
                        // The arrays are compared by reference. If PrepareForPrf returns the same
                        // array, the original DLF is exported as is. Otherwise the prepared bytes
                        // go to a temp .dlf next to the temp output.
                        byte[] preparedImage = FirmwareChipMetadata.PrepareForPrf(originalImage);
                        string exportSource = dlf;
                        if (originalImage != preparedImage) { File.WriteAllBytes(temporaryDlf, preparedImage); exportSource = temporaryDlf; }
                        EnsureLoaded();
                        // The KEF is checked before export so its CRC is available for the binding
                        // comparison below.
                        KefSummary kefSummary = kef == null ? null : VerifyCore(kef);
                        using (File.Open(exportSource, FileMode.Open, FileAccess.Read, FileShare.Read))
                            Check(_export(Utf8(exportSource), kef == null ? null : Utf8(kef), Utf8(temporaryOutput), 0, 0), "PRF 导出");
                        // A missing or zero-length output counts as a failure, even when the
                        // native call returned 0.
                        if (!File.Exists(temporaryOutput) || new FileInfo(temporaryOutput).Length == 0) throw new InvalidDataException("PRF 导出未生成有效文件。");
                        FirmwareFileInfo actual = ReadPrfInfo(temporaryOutput);
                        // Without a KEF, the PRF must report DefaultKey. With one, it must report
                        // CustomerKey and carry a KefCrc equal to that KEF's CRC.
                        bool bound = kef == null ? actual.Binding == FirmwareBinding.DefaultKey : actual.Binding == FirmwareBinding.CustomerKey && actual.KefCrc == kefSummary.Crc;
                        // The expected values come from the original DLF, not the prepared copy.
                        // Checksum, native chip id and chip model must all survive the export.
                        if (actual.Checksum != expected.Checksum || actual.NativeChipId != expected.NativeChipId || actual.ChipModel != expected.ChipModel || !bound)
                            throw new InvalidDataException("PRF 导出信息与源文件不一致。");
                        File.Move(temporaryOutput, output);
                        return kefSummary;
                    }
                }
                finally { try { if (File.Exists(temporaryOutput)) File.Delete(temporaryOutput); } finally { if (File.Exists(temporaryDlf)) File.Delete(temporaryDlf); } }
            }
        }

        /// <summary>
        /// Any extension other than .prf is sent through InputPath as .dlf, so another extension
        /// throws ArgumentException.
        /// </summary>
        public static FirmwareFileInfo ReadFirmwareInfo(string path)
        {
            return string.Equals(Path.GetExtension(path), ".prf", StringComparison.OrdinalIgnoreCase)
                ? ReadPrfInfo(path) : FirmwareChecksum.ReadInfo(InputPath(path, ".dlf"));
        }

        /// <summary>
        /// The native converter turns the PRF into a device image inside a private temp directory.
        /// This method then parses and checks the image's 256-byte header itself.
        /// </summary>
        public static FirmwareFileInfo ReadPrfInfo(string prfPath)
        {
            lock (Sync)
            {
                string prf = InputPath(prfPath, ".prf");
                string directory = Path.Combine(Path.GetTempPath(), "TXDownloader-prf-info-" + Guid.NewGuid().ToString("N"));
                string output = Path.Combine(directory, "metadata.bin");
                Directory.CreateDirectory(directory);
                try
                {
                    using (FileStream source = File.Open(prf, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Size limits are enforced before any native call.
                        if (source.Length < 384 || source.Length > 16777344) throw new InvalidDataException("PRF 文件大小无效。");
                        EnsureLoaded();
                        Check(_convert(Utf8(prf), Utf8(output)), "PRF 校验");
                        using (FileStream image = File.OpenRead(output))
                        {
                            byte[] header = new byte[256];
                            if (image.Read(header, 0, header.Length) != header.Length) throw new InvalidDataException("PRF 文件头不完整。");
                            string signature = Encoding.ASCII.GetString(header, 0, 3);
                            if (signature != "dlf" && signature != "prf") throw new InvalidDataException("PRF 文件头无效。");
                            // CRC-16 seeded with 0xFFFF over bytes 0 to 253 must equal the ushort
                            // stored at 254.
                            int crc = 0xffff;
                            for (int i = 0; i < 254; i += 1) crc = FirmwareChecksum.Crc16Byte(crc, header[i]);
                            if (crc != BitConverter.ToUInt16(header, 254)) throw new InvalidDataException("PRF 文件头校验失败。");
                            // Object entry 0 is a data object. Entry 6 is a configuration object.
                            ValidateObject(header, 0, image.Length, false); ValidateObject(header, 6, image.Length, true);
                            ushort marker = BitConverter.ToUInt16(header, 252);
                            // A marker of 0 or 0x75F8 means a default-key image. Any other value
                            // is taken as the bound KEF's CRC.
                            bool defaultBinding = marker == 0 || marker == 0x75F8;
                            return new FirmwareFileInfo
                            {
                                Format = FirmwareFormat.Prf,
                                Checksum = "0x" + BitConverter.ToUInt32(header, 40).ToString("X8"),
                                NativeChipId = BitConverter.ToUInt32(header, 8),
                                ChipModel = FirmwareChipMetadata.Read(header, true),
                                Binding = defaultBinding ? FirmwareBinding.DefaultKey : FirmwareBinding.CustomerKey,
                                KefCrc = defaultBinding ? (ushort?)null : marker
                            };
                        }
                    }
                }
                finally { if (File.Exists(output)) File.Delete(output); Directory.Delete(directory); }
            }
        }

        /// <summary>
        /// Each entry is 16 bytes starting at 28, so index 0 reads offset 28 and index 6 reads
        /// offset 124. The top nibble of the address must be 5, and its low 24 bits give an offset
        /// that must lie past the 0x100-byte header. The size, also the low 24 bits, must be
        /// nonzero, and offset plus size must fit in the image; this sum is computed in ulong so it
        /// cannot wrap. A configuration object may be at most 0x100 bytes; other entries need their
        /// third word to be 0.
        /// </summary>
        private static void ValidateObject(byte[] header, int index, long imageLength, bool cfg)
        {
            int offset = 28 + index * 16;
            uint address = BitConverter.ToUInt32(header, offset), length = BitConverter.ToUInt32(header, offset + 4);
            uint objectOffset = address & 0xffffff, size = length & 0xffffff;
            if (address >> 28 != 5 || objectOffset < 0x100 || size == 0 || objectOffset + (ulong)size > (ulong)imageLength || (cfg ? size > 0x100 : BitConverter.ToUInt32(header, offset + 8) != 0))
                throw new InvalidDataException("PRF 对象信息无效。");
        }
    }

    /// <summary>
    /// Filled only by Prepare, since the setters are internal.
    /// </summary>
    public sealed class FirmwareOperationRequest
    {
        public string SourcePath { get; internal set; }
        public string FirmwarePath { get; internal set; }
        public FirmwareFileInfo Firmware { get; internal set; }
        public string Action { get; internal set; }
        public string Backend { get; internal set; }
        public string KefPath { get; internal set; }
        public uint? SelectedKefCrc { get; internal set; }
        /// <summary>
        /// True for a DLF that will be flashed without any KEF.
        /// </summary>
        public bool RequiresUnkeyedTarget { get { return Firmware.Format == FirmwareFormat.Dlf && KefPath == null; } }
        /// <summary>
        /// Upload never needs the check. Otherwise it is needed for the link-pro backend, for a
        /// selected KEF, or for a PRF image.
        /// </summary>
        public bool RequiresFileCheck { get { return Action != "upload" && (Backend == "link-pro" || KefPath != null || Firmware.Format == FirmwareFormat.Prf); } }
    }

    public sealed class KeyValidationException : Exception
    {
        public KeyValidationException() : base("key校验错误") { }
    }

    public sealed class PreparedFirmware : IDisposable
    {
        private readonly string _directory;
        private readonly object _lifecycle = new object();
        private FileStream _firmwareLock;
        private FileStream _kefLock;
        private bool _running;
        private bool _disposeRequested;

        public FirmwareOperationRequest Request { get; private set; }

        /// <summary>
        /// If opening the KEF fails, the firmware handle is released before rethrowing. The caller
        /// remains responsible for the directory.
        /// </summary>
        internal PreparedFirmware(string directory, FirmwareOperationRequest request)
        {
            _directory = directory;
            Request = request;
            try
            {
                _firmwareLock = File.Open(request.FirmwarePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (request.KefPath != null)
                    _kefLock = File.Open(request.KefPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch
            {
                if (_firmwareLock != null) _firmwareLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only one run may be active. If Dispose is called during a run, cleanup is deferred to
        /// this method's finally block.
        /// </summary>
        public async System.Threading.Tasks.Task<int> RunAsync(IFirmwareBackend backend, string port, int baud, bool monitor, System.Threading.CancellationToken cancellation)
        {
            lock (_lifecycle)
            {
                if (_disposeRequested) throw new ObjectDisposedException("PreparedFirmware");
                if (_running) throw new InvalidOperationException("固件操作已在运行。");
                _running = true;
            }
            try
            {
                cancellation.ThrowIfCancellationRequested();
                backend.EnsureSupported(Request);
                return await backend.RunAsync(Request, port, baud, monitor, cancellation);
            }
            finally
            {
                lock (_lifecycle)
                {
                    _running = false;
                    if (_disposeRequested) Cleanup();
                }
            }
        }

        /// <summary>
        /// Repeated calls are harmless, because Cleanup nulls the handles and checks that the
        /// directory exists.
        /// </summary>
        public void Dispose()
        {
            lock (_lifecycle)
            {
                _disposeRequested = true;
                if (!_running) Cleanup();
            }
        }

        /// <summary>
        /// Handles are closed before the directory is deleted, so the files in it are no longer
        /// held open.
        /// </summary>
        private void Cleanup()
        {
            if (_firmwareLock != null) { _firmwareLock.Dispose(); _firmwareLock = null; }
            if (_kefLock != null) { _kefLock.Dispose(); _kefLock = null; }
            if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
        }
    }

    public static class FirmwareOperation
    {
        /// <summary>
        /// Returns null when the combination is allowed, otherwise the message to show. Checks run
        /// in order, so the first failing rule decides. binding is passed only once the file's
        /// metadata has been read. For example, TX_Link with upload returns the Pro message before
        /// any KEF rule is checked.
        /// </summary>
        public static string GetError(string path, bool useKef, bool validKef, string action, string programmer, FirmwareBinding? binding = default(FirmwareBinding?))
        {
            if (programmer != "TX_Link" && programmer != "TX_Link_pro") return "未知烧录器";
            if (action != "upgrade" && action != "verify" && action != "upload") return "不支持此操作";
            if (string.IsNullOrWhiteSpace(path)) return "请选择 DLF 或 PRF 固件";
            string extension; try { extension = Path.GetExtension(path); } catch (ArgumentException) { return "固件路径无效"; }
            bool prf = string.Equals(extension, ".prf", StringComparison.OrdinalIgnoreCase);
            if (!prf && !string.Equals(extension, ".dlf", StringComparison.OrdinalIgnoreCase)) return "请选择 DLF 或 PRF 固件";
            if (programmer == "TX_Link" && action == "upload") return "固件装载需要 TX_Link Pro";
            bool requiresKef = action != "upload";
            // A non-default-key PRF cannot be flashed or verified without enabling the KEY.
            if (requiresKef && prf && !useKef && binding.HasValue && binding.Value != FirmwareBinding.DefaultKey) return "请启用KEY";
            // For a PRF upload, an enabled KEF is ignored and need not be valid.
            if (((requiresKef || !prf) && useKef) && !validKef) return "请选择有效 KEF";
            bool keyedPrf = prf || useKef;
            // Verify rejects every PRF. It also rejects a keyed DLF unless a host-online backend
            // exists.
            if (action == "verify" && (prf || (useKef && !EmbeddedCliRuntime.HasHostOnlineBackend))) return prf ? "PRF 仅支持烧录和装载" : "启用KEY时仅支持烧录";
            if (action == "upload" && !keyedPrf) return "固件装载仅支持 PRF";
            return null;
        }

        public static string ExportFileName(string sourcePath, FirmwareFileInfo info, DateTime date)
        {
            // Strips any run of trailing "_8digits(checksum)" or "-12digits(checksum)" suffixes,
            // so "app_12345678(0x1234ABCD)" becomes "app" and repeated exports do not stack
            // suffixes.
            string stem = Regex.Replace(Path.GetFileNameWithoutExtension(sourcePath), @"(?:(?:_\d{8}|-\d{12})\((?:0[xX])?[0-9A-Fa-f]{8}\))+$", "");
            return stem + "_" + date.ToString("yyyyMMdd") + "(" + info.Checksum + ").prf";
        }

        /// <summary>
        /// Any failure after the temp directory exists deletes it, including failure inside the
        /// PreparedFirmware constructor.
        /// </summary>
        public static PreparedFirmware Prepare(string sourcePath, bool useKef, string kefPath, string action, string programmer, System.Threading.CancellationToken cancellation)
        {
            // This first pass treats any non-blank kefPath as a valid KEF. The real check comes
            // after copying.
            string error = GetError(sourcePath, useKef, !string.IsNullOrWhiteSpace(kefPath), action, programmer);
            if (error != null) throw new InvalidOperationException(error);
            cancellation.ThrowIfCancellationRequested();
            string directory = Path.Combine(Path.GetTempPath(), "TXDownloader-operation-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                // Later steps work on a private copy, so changes to the original file cannot
                // affect the run. The copy is capped at the same size as the PRF check.
                string firmware = Path.Combine(directory, "source" + Path.GetExtension(sourcePath).ToLowerInvariant());
                using (FileStream stream = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream copy = new FileStream(firmware, FileMode.CreateNew, FileAccess.Write))
                {
                    if (stream.Length > 16777344) throw new InvalidDataException("固件文件过大。");
                    stream.CopyTo(copy);
                }
                cancellation.ThrowIfCancellationRequested();
                FirmwareFileInfo info = KefPrfService.ReadFirmwareInfo(firmware);
                // Repeated with the binding read from the copy, which enables the "enable KEY"
                // rule.
                error = GetError(firmware, useKef, !string.IsNullOrWhiteSpace(kefPath), action, programmer, info.Binding);
                if (error != null) throw new InvalidOperationException(error);
                bool requiresSelectedKef = action != "upload";
                string selectedKef = null;
                KefSummary selectedKefSummary = null;
                // A KEF is copied and checked when the source is a DLF, or when the action is not
                // upload.
                if (useKef && (info.Format == FirmwareFormat.Dlf || requiresSelectedKef))
                {
                    if (!string.Equals(Path.GetExtension(kefPath), ".kef", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("请选择有效 KEF");
                    selectedKef = Path.Combine(directory, "selected.kef");
                    using (FileStream stream = File.Open(kefPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (FileStream copy = new FileStream(selectedKef, FileMode.CreateNew, FileAccess.Write))
                    {
                        // An oversized KEF and a failed native check both surface as
                        // KeyValidationException.
                        if (stream.Length > 1048576) throw new KeyValidationException();
                        stream.CopyTo(copy);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    try { selectedKefSummary = KefPrfService.Verify(selectedKef); }
                    catch (InvalidDataException) { throw new KeyValidationException(); }
                }
                // A DLF with a KEF becomes a keyed PRF for upload, or for TX_Link when no
                // host-online backend exists. The info is re-read from the new PRF.
                if (info.Format == FirmwareFormat.Dlf && useKef && (!requiresSelectedKef || (programmer == "TX_Link" && !EmbeddedCliRuntime.HasHostOnlineBackend)))
                {
                    string keyedPrf = Path.Combine(directory, ExportFileName(sourcePath, info, DateTime.Now));
                    KefPrfService.Export(firmware, selectedKef, keyedPrf);
                    firmware = keyedPrf;
                    info = KefPrfService.ReadPrfInfo(firmware);
                }
                cancellation.ThrowIfCancellationRequested();
                // Upload keeps only the keyed PRF, so the copied KEF is removed and not passed on.
                if (!requiresSelectedKef && selectedKef != null) { File.Delete(selectedKef); selectedKef = null; }
                return new PreparedFirmware(directory, new FirmwareOperationRequest
                {
                    SourcePath = Path.GetFullPath(sourcePath),
                    FirmwarePath = firmware,
                    Firmware = info,
                    KefPath = selectedKef,
                    SelectedKefCrc = selectedKefSummary == null ? (uint?)null : selectedKefSummary.Crc,
                    Action = action,
                    Backend = programmer == "TX_Link_pro" ? "link-pro" : "direct"
                });
            }
            catch
            {
                Directory.Delete(directory, true);
                throw;
            }
        }
    }
}
