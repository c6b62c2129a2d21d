namespace MelvoVex.Communications.Isds.Models
{
    /// <summary>
    /// Delivery status of a sent or received message, with its time fields kept as the strings
    /// received. Events is never null on creation.
    /// </summary>
    public class IsdsDeliveryInfo
    {
        public string DmId { get; set; }
        public string DmAnnotation { get; set; }
        public string DbIDSender { get; set; }
        public string DmSender { get; set; }
        public string DbIDRecipient { get; set; }
        public string DmRecipient { get; set; }
        public int DmMessageStatus { get; set; }
        /// <summary>Datum a čas dodání datové zprávy (okamžik, kdy prošla do datové schránky příjemce)</summary>
        public string DmDeliveryTime { get; set; }
        /// <summary>Datum a čas doručení datové zprávy (okamžik, kdy se datová zpráva stala doručenou)</summary>
        public string DmAcceptanceTime { get; set; }
        public string RawZfo { get; set; }
        public List<IsdsDeliveryEvent> Events { get; set; } = new();
    }

    /// <summary>
    /// One entry in a message's delivery history.
    /// </summary>
    public class IsdsDeliveryEvent
    {
        public string EventType { get; set; }
        public string EventTime { get; set; }
        public string EventDescription { get; set; }
    }
}
