/*
 * Describes one decoration on a table layout, with position, size and styling.
 */
using solbeto.Model.Enum;
using System;

namespace solbeto.Model
{
    public class TableLayoutDecorator
    {
        public string id { get; set; }
        public DecoratorType type { get; set; }
        public string text { get; set; }
        public DecoratorIconType iconType { get; set; }
        public string imageUrl { get; set; }
        public DecoratorTextStyle textStyle { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public string backgroundColor { get; set; }
        public string foregroundColor { get; set; }
        public int fontSize { get; set; }
        public double cornerRadius { get; set; }

        /// <summary>
        /// Fills every property with a default, so a new instance is a 100 × 60 Text item at the
        /// origin. It has white background, #333333 text, font size 14 and corner radius 8.
        /// </summary>
        public TableLayoutDecorator()
        {
            // Each instance gets a new GUID string, so decorators never share an id unless one is
            // set explicitly.
            id = Guid.NewGuid().ToString();
            type = DecoratorType.Text;
            text = "";
            iconType = DecoratorIconType.None;
            imageUrl = "";
            textStyle = DecoratorTextStyle.Normal;
            x = 0;
            y = 0;
            width = 100;
            height = 60;
            // Colours are stored as hex text such as "#FFFFFF", not as brush or colour objects.
            backgroundColor = "#FFFFFF";
            foregroundColor = "#333333";
            fontSize = 14;
            cornerRadius = 8;
        }
    }
}
