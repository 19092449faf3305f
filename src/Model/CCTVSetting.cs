/*
 * Settings for one camera feed; the constructor fills in defaults so that a new instance starts
 * disabled with live view off.
 */
namespace solbeto.Model
{
    public class CCTVSetting
    {
        public string _id { get; set; }
        public bool isEnable { get; set; }
        public string name { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string address { get; set; }
        public string fileType { get; set; }
        public string outputPath { get; set; }
        public string recordType { get; set; }
        public int quality { get; set; }
        public string mode { get; set; }
        public bool showLiveCamera { get; set; }

        /// <summary>
        /// Only these six fields get defaults. _id, name, credentials, address and outputPath stay
        /// null until assigned, and quality starts at 85.
        /// </summary>
        public CCTVSetting()
        {
            this.isEnable = false;
            this.fileType = "video"
                ;
            this.recordType = "1";
            this.quality = 85;
            this.mode = "IPCam";
            this.showLiveCamera = false;
        }
    }
}
