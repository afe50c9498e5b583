/*
 * Maps to XmlSerializer XML whose root element is named Teste, holding three string elements
 * Teste01 to Teste03 that are omitted when null.
 */
using System.Xml.Serialization;

namespace Beltaro.LGPD.Service.ApplicationService
{
    [XmlRoot("Teste")]
    [XmlInclude(typeof(XmlControl))]
    public class XmlControl
    {
        [XmlElement("Teste01")]
        public string Teste01 { get; set; }

        [XmlElement("Teste02")]
        public string Teste02 { get; set; }

        [XmlElement("Teste03")]
        public string Teste03 { get; set; }
    }
}
