/*
 * Declares the XML shapes that the serializer maps to and from a requirements document: the system
 * details as strings, plus a list of related resources, each with a title, URL and description,
 * all under short element names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Tuner
{
    [System.Serializable()]
    public class AppRequirements
    {
        [XmlElement("Mo")]
        public string SysModel { get; set; }
        [XmlElement("B")]
        public string SysBIOS { get; set; }
        [XmlElement("Me")]
        public string SysMem { get; set; }
        [XmlElement("C")]
        public string SysCPU { get; set; }
        [XmlElement("S")]
        public string SysStor { get; set; }
        [XmlElement("G")]
        public string SysGPU { get; set; }
        [XmlElement("GD")]
        public string SysGFXDrv { get; set; }
        /// <summary>
        /// Because XmlElement sits on a list, XmlSerializer writes each item as its own repeated
        /// "AR" element directly in the parent, with no wrapping list element.
        /// </summary>
        [XmlElement("AR")]
        public List<AppResource> AppRes { get; set; }
    }

    [System.Serializable()]
    public class AppResource
    {
        [XmlElement("T")]
        public string Title { get; set; }
        [XmlElement("U")]
        public string URL { get; set; }
        [XmlElement("D")]
        public string Description { get; set; }
    }
}
