using System;
using System.Xml.Serialization;

namespace ZenlaTor
{
    /// <summary>
    /// Root of the profile XML. The files are read through the XmlElement names, not the property
    /// names, so changing an attribute string stops existing files from loading.
    /// </summary>
    [Serializable()]
    [XmlRoot("profile")]
    public class Profile
    {
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("description")]
        public string Description { get; set; }
        [XmlElement("checksum")]
        public string CheckSum { get; set; }
        [XmlElement("profilechecksum")]
        public string ProfileCheckSum { get; set; }
        [XmlElement("dataset")]
        public DataSet DataSet { get; set; }
        [XmlElement("showregexcount")]
        public int ShowRegexCount { get; set; }
        /// <summary>
        /// XmlElement on an array drops the wrapper: each template is its own repeated "templates"
        /// element directly under the root.
        /// </summary>
        [XmlElement("templates")]
        public Template[] Templates { get; set; }
        [XmlElement("filemasks")]
        public FileMasks FileMask { get; set; }
        [XmlElement("classifynow")]
        public int ClassifyNow { get; set; }          
    }
    [Serializable()]
    public class DataSet
    {
        [XmlElement("username")]
        public string UserName { get; set; }
        [XmlElement("password")]
        public string Password { get; set; }
        [XmlElement("sharefolder")]
        public ShareFolder[] ShareFolders { get; set; }
    }
    public class ShareFolder
    {
        [XmlElement("folderpath")]
        public string FolderPath { get; set; }
        [XmlElement("server")]
        public string Server { get; set; }
    }
    public class Template
    {
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("description")]
        public string Description { get; set; }
        [XmlElement("type")]
        public string Type { get; set; }
        /// <summary>
        /// This has no XmlElement attribute, so it is written as a wrapping "Tags" element with one
        /// "Tag" child per item, unlike the other arrays here.
        /// </summary>
        public Tag[] Tags { get; set; }
    }
    public class Tag
    {
        [XmlElement("name")]
        public string Name { get; set; }

    }
    public class FileMasks 
    {
        [XmlElement("mode")]
        public string Mode { get; set; }
        [XmlElement("masks")]
        public Masks Masks { get; set; }
        [XmlElement("filesizelimit")]
        public Int64 FileSizeLimit { get; set; }
    }
    public class Masks 
    {
        [XmlElement("filetype")]
        public string[] FileType { get; set; }
    }
}
