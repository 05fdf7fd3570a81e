namespace Dorrabex.QMagic.WebTerminal.Helpers
{
    // Advance makro satırının bir <ad> öğesi: segment ve sırada çağrılacak bilet sayısı.
    public class AdvanceItem
    {
        public int ServiceID { get; set; }
        public int SegmentID { get; set; }
        public int CallCount { get; set; }
    }
}
