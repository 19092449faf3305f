using System.Collections.Generic;

namespace solbeto.Model
{
    public class DispenseCreateResponse_tiger
    {
        public bool success { get; set; }
        public List<string> result { get; set; }
        public string ref_num { get; set; }
        public double amount { get; set; }
        /// <summary>
        /// start_at and expire_at stay strings; ref_num identifies the dispense.
        /// </summary>
        public string start_at { get; set; }
        public string expire_at { get; set; }
    }
}
