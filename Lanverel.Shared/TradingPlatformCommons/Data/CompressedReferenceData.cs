using System;

namespace TradingPlatformCommons.Data
{
    [Serializable]
    public class CompressedReferenceData
    {
        public int Type;
        public byte[] Data;

        /// <summary>
        /// Stores the caller's array reference without copying, so later changes to that array show
        /// through Data.
        /// </summary>
        public CompressedReferenceData(int t, byte[] d)
        {
            Type = t;
            Data = d;
        }
    }
}
