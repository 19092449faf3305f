using Newtonsoft.Json;
using Prism.Mvvm;
using System;

namespace solbeto.Model
{
    /// <summary>
    /// Model ระดับบนสำหรับแสดง Template ใน ListView
    /// </summary>
    public class TemplatePauseSaleLite
    {
        public string value { get; set; }       // ข้อความสั้น ๆ

        /// <summary>
        /// Each instance gets a fresh GUID unless deserialized JSON supplies an id.
        /// </summary>
        public string id { get; set; } = System.Guid.NewGuid().ToString();

    }
}
