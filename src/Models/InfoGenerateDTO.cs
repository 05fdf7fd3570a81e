using Dorrabex.QMagic.DAL;

namespace Dorrabex.QMagic.WebTerminal.Models
{
    // Başka bir terminalin bugünkü hizmet verdiği ve bekleyen bilet sayıları ile kullanıcısı.
    public class InfoGenerateDTO
    {
        public int Served { get; set; }
        public int Waiting { get; set; }
        public qmTerminal Terminal { get; set; }
        public qmUser User { get; set; }
    }
}
