using Dorrabex.QMagic.DAL;

namespace Dorrabex.QMagic.WebTerminal.Helpers
{
    // Transfer listesinde bir segmentin bekleyen ve hizmet almış bilet sayıları.
    public class TransferDTO
    {
        public qmSegment Segment { get; set; }
        public int WaitingCount { get; set; }
        public int ServedCount { get; set; }
    }
}
