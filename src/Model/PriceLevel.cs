/*
 * Plain record for a price level: string id, name and integer index.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class PriceLevel
    {
        public String _id { get; set; }
        public String name { get; set; }
        public Int32 index { get; set; }
    }
}
