namespace FlashCardDetector.Identification.Model
{
    public enum FlashCardType
    {
        /// <summary>
        /// The HyperBoy, which answers &lt;IHB&gt; with its firmware version.
        /// </summary>
        Gbfc
    }
}
