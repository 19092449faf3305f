/*
 * Models kitchen action codes as a string-valued pseudo-enum. The private constructor means
 * instances come only from the static properties, each holding a lowercase code in Value.
 */
using System;

namespace solbeto.Model.Enum
{
    public class ActionKitchenType
    {
        /// <summary>
        /// Private, so no other code can create a code that is not listed here.
        /// </summary>
        private ActionKitchenType(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        /// <summary>
        /// Each getter builds a new instance on every read, and Equals is not overridden. So
        /// ActionKitchenType.None == ActionKitchenType.None is false, and callers must compare
        /// Value instead. Value also has a public setter, so a fetched instance can be changed
        /// without affecting later reads.
        /// </summary>
        public static ActionKitchenType None { get { return new ActionKitchenType("none"); } }

        public static ActionKitchenType Update { get { return new ActionKitchenType("update"); } }

        public static ActionKitchenType Cancel { get { return new ActionKitchenType("cancel"); } }

        public static ActionKitchenType Delete { get { return new ActionKitchenType("delete"); } }

        public static ActionKitchenType Priority { get { return new ActionKitchenType("priority"); } }

        public static ActionKitchenType WaitPayment { get { return new ActionKitchenType("wait_payment"); } }

        public static ActionKitchenType CheckBill { get { return new ActionKitchenType("check_bill"); } }

        public static ActionKitchenType Action { get { return new ActionKitchenType("action"); } }

        public static ActionKitchenType Issue { get { return new ActionKitchenType("issue"); } }

        public static ActionKitchenType Cooking { get { return new ActionKitchenType("cooking"); } }

        public static ActionKitchenType Move { get { return new ActionKitchenType("move"); } }
        /// <summary>
        /// This is a separate code from Move: "move_order" versus "move".
        /// </summary>
        public static ActionKitchenType MoveOrder { get { return new ActionKitchenType("move_order"); } }

        public static ActionKitchenType Merge { get { return new ActionKitchenType("merge"); } }
    }
}
