namespace FlashCardDetector.Identification.Model
{
    /// <summary>
    /// One answering port and the type it was tagged with.
    /// </summary>
    public class FlashCard
    {
        public string ComPort { get; set; }
        public FlashCardType CardType { get; set; }
    }
}
