/*
 * Defines the settings tree that Helper serializes to XML, encrypts and saves. Each public
 * read-write property becomes an element named after the property, and TextInfo nests the text
 * options as a child element.
 */
using System;
using System.Xml.Serialization;

namespace WatermarkHelper
{
    public class WatermarkSettings
    {
        /// <summary>
        /// Replaced with a new Guid on every WriteSettingInFile, so each saved version has a
        /// distinct token.
        /// </summary>
        public Guid LastUpdatedToken { get; set; }

        public TextProperties TextInfo { get; set; }

        public bool ShowUserName { get; set; }
        public bool ShowDate { get; set; }
        public bool ShowHostName { get; set; }
        public bool ShowIpaddress { get; set; }

        public string WatermarkImagePath { get; set; }

        /// <summary>
        /// GetDefaultSettings sets this to 1.
        /// </summary>
        public int NoOfSqaureOfTiles { get; set; }

        public int Height { get; set; }
        public int Width { get; set; }


        public int RotationAngle { get; set; }
        public double Opacity { get; set; }
        public ContentAlignment ContentAlignment { get; set; }

        public bool AutoRect { get; set; }
        public RunMode RunMode { get; set; }
        public bool AppStartEnbled { get; set; }

        public SessionType SessionType { get; set; }


        public string CurrentUserName { get; set; }

        /// <summary>
        /// Stored as plain text inside the XML, which is then encrypted together with the other
        /// properties.
        /// </summary>
        public string Password { set; get; }

        public bool ShowImage { get; set; }

        public bool AspectRatio { get; set; }

        public RemoteLaunchType RemoteType { get; set; }
    }

    public class TextProperties
    {
        public string FontName { get; set; }

        public float FontSize { get; set; }

        public TextPosition Position { get; set; }

        public string WatermarkText { get; set; }

        public string Color { get; set; }

        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public bool? Underline { get; set; }

        /// <summary>
        /// With IsNullable set, a null Style is still written, as an element marked xsi:nil, rather
        /// than being left out.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public System.Drawing.FontStyle? Style { get; set; }
    }
}
