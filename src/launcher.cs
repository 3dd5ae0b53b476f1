using System.IO.Compression;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PagecraftHost {
    internal struct Resp {
        public int Status;
        public string Mime;
        public byte[] Body;
        public Resp(int status, string mime, byte[] body) {
            Status = status;
            Mime = mime;
            Body = body;
        }
    }
}
