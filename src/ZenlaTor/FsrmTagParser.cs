/*
 * Defines XmlSerializer shapes for compact tag-template and pattern documents, mapping short
 * element names onto readable properties. A tps root holds repeated tp templates plus fp and lmdt
 * values. Each template's tg tags hold repeated p patterns, and a ps root holds patterns directly
 * along with fp, lmdt and lat. XmlElement on an array property makes its items appear as repeated
 * sibling elements without a wrapper.
 */
using System;
using System.Xml.Serialization;
namespace ZenlaTor
{
     class FsrmTagParser
    {

    }

    [Serializable]
    [XmlRoot(ElementName = "tps")]
    public class Templates
    {
        [XmlElement(ElementName = "tp")]
        public TagTemplate[] Template { get; set; }
        [XmlElement(ElementName = "fp")]
        public string FilePath { get; set; }
        [XmlElement(ElementName = "lmdt")]
        public string LastModificationTime { get; set; }
    }

    public class TagTemplate
    {
        [XmlElement(ElementName = "n")]
        public string Name { get; set; }
        [XmlElement(ElementName = "tg")]
        public XmlTag[] Tags { get; set; }
    }

    public class XmlTag
    {
        [XmlElement(ElementName = "n")]
        public string Name { get; set; }
        [XmlElement(ElementName = "p")]
        public Pattern[] Patterns { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "ps")]
    public class PatternCollection
    {
        [XmlElement(ElementName = "p")]
        public Pattern[] Patterns { get; set; }

		[XmlElement(ElementName = "lmdt")]
		public string LastModificationTime { get; set; }

		[XmlElement(ElementName = "fp")]
		public string FilePath { get; set; }
		[XmlElement(ElementName = "lat")]
		public string LastAccessedTime { get; set; }
	}

    public class Pattern
    {
        [XmlElement(ElementName = "n")]
        public string Name { get; set; }

        /// <summary>
        /// The rl and c elements must contain integer text, or deserialization fails.
        /// </summary>
        [XmlElement(ElementName = "rl")]
        public int RiskLevel { get; set; }
        [XmlElement(ElementName = "c")]
        public int Count { get; set; }
    }
}
