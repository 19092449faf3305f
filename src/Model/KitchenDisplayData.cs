using System.Collections.Generic;
using solbeto.Converter;

namespace solbeto.Model
{
    /// <summary>
    /// id gets a new GUID for each instance. A payload that carries id overwrites it. One without
    /// id keeps the random value, so two reads of the same payload get different ids.
    /// </summary>
    public class KitchenDisplayData
    {
        public string id { get; set; } = System.Guid.NewGuid().ToString();   //order id
        public string KitchenName { get; set; } //void, sent order, kitchen name
        public string ShowId { get; set; }   //clearing (orderid), add item (table id),
        public string timestamp { get; set; }  //timestamp (gets from MQTT Commond)
        public List<Category> SpecificPrintingCatelgoies { get; set; } //send by category, void by category
        public List<KitchenDisplayOrderTable> KitchenDisplayOrderTables { get; set; }// send void order, 
    }

    public class KitchenDisplayOrderTable
    {
        /// <summary>
        /// Has no default, unlike the Lite version, so it stays null when the payload omits it.
        /// </summary>
        public string id { get; set; }  //order table id    //  //send order, add item (table id)
        public string kitchenId { get; set; }
        public string table_id { get; set; }   //map with table id for order    //send order
        public int table_no { get; set; }     //send order
        public string table_name { get; set; } //send order
        public string timestamp { get; set; }    // send order, add item (gets seved timestamp)
        public string staff { get; set; } // send order
        public string note { get; set; }  // send order, add item (recompute note)
        /// <summary>
        /// Read through SafeIntConverter instead of the default int reading. Keep the attribute if
        /// the field moves or is copied.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(SafeIntConverter))]
        public int customer_amount { get; set; } // send order
        public List<string> alert { get; set; } // send order
        /// <summary>
        /// Null when the payload has no order_lines, so check it before iterating.
        /// </summary>
        public List<OrderLines> order_lines { get; set; }  // send order, 
        public string group_string { get; set; }
        public string group_name { get; set; }
        public string queue { get; set; }
    }

    public class OrderLinesQuery
    {
        public string orderTableId { get; set; }
        public string kitchenId { get; set; }
    }

    /// <summary>
    /// price and unit are doubles, so sums carry binary rounding: 0.1 + 0.2 gives
    /// 0.30000000000000004.
    /// </summary>
    public class OrderLines
    {
        public string id { get; set; }  //foirign key for orderTable
        /// <summary>
        /// Gets a new GUID unless the payload supplies one, so a line rebuilt without it no longer
        /// matches the line it came from.
        /// </summary>
        public string orderLineId { get; set; } = System.Guid.NewGuid().ToString(); //pk, recomute void
        public string orderTableId { get; set; } //fk
        public string title { get; set; }  //menu title     //send order, 
        public double price { get; set; }   //order price    //send order, 
        public double unit { get; set; }                     //send order, 
        public string uom { get; set; }  //uom              //send order
        public string note { get; set; } //send order, void？
        public string topping { get; set; } // send order
        public string image { get; set; }    // send order
        public string toppingCode { get; set; }  // send order
        public List<string> alert { get; set; }     // send order
        public string sku { get; set; }      //send order
        public string kitchenId { get; set; }
    }

    public class KitchenDisplayInitial
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    public class KitchenDisplayAction
    {
        public string ShowId { get; set; }   //action
        public KitchenDisplayOrderTable order_table { get; set; }
    }

    public class KitchenDisplayConditionAction
    {
        public string ShowId { get; set; }   //clearing (orderid)
        public string condition { get; set; }
    }

    public class KitchenDisplayConnected
    {
        public bool success { get; set; }
        public string uuid { get; set; }
    }

    public class InfoResponseMQTTKitchenDisplay
    {
        public string ShowId { get; set; }
        public KitchenDisplayActivity KitchenDisplayActivity { get; set; }
    }

    public class KitchenDisplayActivity
    {
        public int version { get; set; }  //takenote
        public bool interactive { get; set; } //takenote
        public string activity { get; set; } // takenote
        public List<KitchenDisplayOrderTable> order_tables { get; set; } //takenote
    }




    /// <summary>
    /// Field names match KitchenDisplayData, so JSON written from either fills the other.
    /// Newtonsoft skips members a type lacks, so the two lists are dropped here.
    /// </summary>
    public class KitchenDisplayDataLite
    {
        public string id { get; set; } = System.Guid.NewGuid().ToString();   //order id
        public string KitchenName { get; set; } //void, sent order, kitchen name
        public string ShowId { get; set; }   //clearing (orderid), add item (table id),
        public string timestamp { get; set; }  //timestamp (gets from MQTT Commond)
    }

    /// <summary>
    /// Unlike KitchenDisplayOrderTable, id defaults to a new GUID, and alert, order_lines,
    /// group_name and queue are absent. Reading a full order table into this type drops them.
    /// </summary>
    public class KitchenDisplayOrderTableLite
    {
        public string id { get; set; } = System.Guid.NewGuid().ToString();  //order table id    //  //send order, add item (table id)
        public string kitchenId { get; set; }
        public string table_id { get; set; }   //map with table id for order    //send order
        public int table_no { get; set; }     //send order
        public string table_name { get; set; } //send order
        public string timestamp { get; set; }    // send order, add item (gets seved timestamp)
        public string staff { get; set; } // send order
        public string note { get; set; }  // send order, add item (recompute note)
        [Newtonsoft.Json.JsonConverter(typeof(SafeIntConverter))]
        public int customer_amount { get; set; } // send order
        public string group_string { get; set; }
    }

    /// <summary>
    /// Same as OrderLines but without alert, so alerts are lost when a line goes through this type.
    /// </summary>
    public class OrderLinesLite
    {
        public string id { get; set; }  //foirign key for orderTable
        public string orderLineId { get; set; } = System.Guid.NewGuid().ToString(); //pk, recomute void
        public string orderTableId { get; set; } //fk
        public string title { get; set; }  //menu title     //send order,
        public double price { get; set; }   //order price    //send order,
        public double unit { get; set; }                     //send order,
        public string uom { get; set; }  //uom              //send order
        public string note { get; set; } //send order, void？
        public string topping { get; set; } // send order
        public string image { get; set; }    // send order
        public string toppingCode { get; set; }  // send order
        public string sku { get; set; }      //send order
        public string kitchenId { get; set; }
    }

    /// <summary>
    /// id is a new GUID for each instance, so equal alertId values can still carry different ids.
    /// </summary>
    public class OrderAlert
    {
        public string id { get; set; } = System.Guid.NewGuid().ToString();
        public string alertId { get; set; }
        public string name { get; set; }
    }
}
