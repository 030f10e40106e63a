/*
 * Covers IapMessage.Parse, which turns one line of tool output into a typed message, and how
 * FactoryPortItem folds those messages into its status, percent, counters and outcome. Every row
 * is built from a SerialPortInfo and starts with Begin, sometimes in continuous mode, before any
 * message or Finish is applied.
 */
using TallaNor.Models;
using TallaNor.Services;
using Xunit;

namespace TallaNor.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ParseKeepsNonObjectsAsLogLines()
        {
            // Anything that is not a JSON object, a valid array included, becomes a log message
            // holding the raw text with IsValidJson false; an object with no type field is valid
            // JSON but is still typed log.
            IapMessage text = IapMessage.Parse("plain text");
            Assert.Equal("log", text.Type);
            Assert.Equal("plain text", text.Message);
            Assert.False(text.IsValidJson);
            IapMessage array = IapMessage.Parse("[1,2]");
            Assert.Equal("log", array.Type);
            Assert.False(array.IsValidJson);
            IapMessage untyped = IapMessage.Parse("{\"message\":\"hi\"}");
            Assert.True(untyped.IsValidJson);
            Assert.Equal("log", untyped.Type);
        }

        [Fact]
        public void ParseReadsNumbersBooleansAndChipIds()
        {
            // success given as the string TRUE reads as true, percent 12.5 gives null because it
            // is not a whole number, and chip_id may be a decimal string up to 4294967295.
            IapMessage m = IapMessage.Parse("{\"type\":\"result\",\"success\":\"TRUE\",\"percent\":12.5,\"code\":7,\"has_key\":false,\"chip_id\":\"4294967295\",\"error_msg\":\"x\"}");
            Assert.Equal("result", m.Type);
            Assert.True(m.Success);
            Assert.Null(m.Percent);
            Assert.Equal(7, m.Code);
            Assert.False(m.HasKey);
            Assert.Equal(4294967295u, m.ChipId);
            Assert.Equal("x", m.ErrorMessage);
            // Chip ids outside the unsigned 32-bit range, such as -1 or 4294967296, give null, and
            // an unrecognised success string such as yes gives null as well.
            Assert.Null(IapMessage.Parse("{\"type\":\"x\",\"chip_id\":-1,\"success\":\"yes\"}").ChipId);
            Assert.Null(IapMessage.Parse("{\"type\":\"x\",\"success\":\"yes\"}").Success);
            Assert.Null(IapMessage.Parse("{\"type\":\"x\",\"chip_id\":4294967296}").ChipId);
        }

        private static FactoryPortItem Item() { return new FactoryPortItem(new SerialPortInfo("COM3", "CH340", "", "")); }

        [Fact]
        public void AResultIsCountedOnce()
        {
            FactoryPortItem item = Item();
            item.Begin();
            IapMessage result = IapMessage.Parse("{\"type\":\"result\",\"success\":true}");
            item.ApplyMessage(result);
            // The same result is applied as a message and then passed to Finish, and it still
            // counts as one success, not two.
            item.Finish(result, 0, false);
            Assert.Equal(1, item.SuccessCount);
            Assert.Equal("Success", item.Outcome);
            Assert.Equal(100, item.Percent);
        }

        [Fact]
        public void ProgressRisesOnlyInWritePhases()
        {
            FactoryPortItem item = Item();
            item.Begin();
            // The first phase is not a write phase, so its 80 is ignored. 40 in the write phase is
            // taken, the later 30 with no phase does not lower it, and 250 is clamped to 100.
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"progress\",\"phase\":\"擦除中\",\"percent\":80}"));
            Assert.Equal(0, item.Percent);
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"progress\",\"phase\":\"写入中\",\"percent\":40}"));
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"progress\",\"percent\":30}"));
            Assert.Equal(40, item.Percent);
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"progress\",\"percent\":250}"));
            Assert.Equal(100, item.Percent);
        }

        [Fact]
        public void TheNextChipResetsAContinuousRound()
        {
            FactoryPortItem item = Item();
            // In continuous mode a success does not end the row. A following log keeps 100
            // percent, and only a status message starts the next chip, resetting Percent to 0
            // while Outcome stays Running.
            item.Begin(true);
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"result\",\"success\":true}"));
            Assert.Equal("本轮成功，等待下一台", item.Status);
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"log\",\"message\":\"等待芯片…\"}"));
            Assert.Equal("等待芯片…", item.Status);
            Assert.Equal(100, item.Percent);
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"status\",\"status\":\"检测中\"}"));
            Assert.Equal(0, item.Percent);
            Assert.Equal("Running", item.Outcome);
            // A failed result in the next round adds to FailureCount, and the earlier success
            // stays counted.
            item.ApplyMessage(IapMessage.Parse("{\"type\":\"result\",\"success\":false,\"error\":\"写入失败\"}"));
            Assert.Equal(1, item.SuccessCount);
            Assert.Equal(1, item.FailureCount);
        }

        [Fact]
        public void FinishEndsWithTheRightOutcome()
        {
            FactoryPortItem item = Item();
            item.Begin(true);
            // With no result and the third argument true, Finish gives Stopped, but a failed
            // result wins over that flag and its error becomes Status.
            item.Finish(null, 0, true);
            Assert.Equal("Stopped", item.Outcome);
            item.Begin(true);
            item.Finish(IapMessage.Parse("{\"type\":\"result\",\"success\":false,\"error\":\"串口打开失败\"}"), 1, true);
            Assert.Equal("Failed", item.Outcome);
            Assert.Equal("串口打开失败", item.Status);
            item.Begin();
            // With no result and the third argument false, exit code 3 is a failure whose status
            // names the code. The last case shows Begin clearing FailureCount back to 0.
            item.Finish(null, 3, false);
            Assert.Equal("未收到成功结果（退出码 3）", item.Status);
            Assert.Equal(1, item.FailureCount);
            item.Begin();
            item.Finish(null, 0, true);
            Assert.Equal("Stopped", item.Outcome);
            Assert.Equal(0, item.FailureCount);
        }
    }
}
