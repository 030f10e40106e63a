/*
 * Holds parsed multi-channel samples: each SignalSample keeps a fixed array of channel values, and
 * a batch collects the samples from one parse.
 */
using System.Collections.Generic;

namespace TallaNor.Models
{
    public sealed class SignalParseBatch
    {
        public SignalParseBatch()
        {
            Samples = new List<SignalSample>();
        }

        public List<SignalSample> Samples { get; private set; }
        public bool HasData { get { return Samples.Count > 0; } }
    }

    public sealed class SignalSample
    {
        private readonly double[] _channels;

        public SignalSample(IEnumerable<double> channels)
        {
            // The input is copied into a new array, so later changes to the source do not change
            // the sample; null gives zero channels.
            _channels = channels == null ? new double[0] : new List<double>(channels).ToArray();
        }

        public int ChannelCount { get { return _channels.Length; } }

        public bool TryGetChannel(int channelIndex, out double value)
        {
            // An out-of-range index returns false with value 0 instead of throwing.
            if (channelIndex < 0 || channelIndex >= _channels.Length)
            {
                value = 0;
                return false;
            }
            value = _channels[channelIndex];
            return true;
        }
    }
}
