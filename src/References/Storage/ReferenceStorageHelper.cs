/*
 * Maps each metadata root path to a private index folder under the local application data
 * directory. A single mapping file, all.index, stores one pathMapping element per root, each
 * naming a folder after a newly generated GUID. GetRefStorageFolder looks the root up, adds a
 * mapping when it is absent, and makes sure both folders exist. A mapping file without version
 * "2.0" on its last top-level node is discarded together with every folder it lists, so all cached
 * indexes get rebuilt.
 */
using System;
using System.IO;
using System.Xml;
using Common.Logging;

namespace VALRELIO.Studio.Metadata.References.Storage
{
    internal class ReferenceStorageHelper
    {
        #region member
        /// <summary>
        /// Set once by the static constructor; every mapped folder lives directly under it.
        /// </summary>
        private static string _indexRootPath;
        #endregion

        #region constructor
        static ReferenceStorageHelper()
        {
            // 索引根目录放在本机的应用数据目录下
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _indexRootPath = Path.Combine(appDataPath, "Braletor", "T6", "Studio", "Indexs");
        }
        #endregion

        #region method
        /// <summary>
        /// Example: the first call with "C:\proj" finds no all.index, writes a version 2.0 root
        /// with a mapping from "C:\proj" to a new GUID G, and returns Indexs\G. Later calls with
        /// the same string return Indexs\G again.
        /// </summary>
        public static string GetRefStorageFolder(string metadataRootFolder)
        {
            if (!Directory.Exists(_indexRootPath))
            {
                Directory.CreateDirectory(_indexRootPath);
            }

            string indexFile = Path.Combine(_indexRootPath, "all.index");
            string folderName = GetFolderName(indexFile, metadataRootFolder);
            string result = Path.Combine(_indexRootPath, folderName);
            if (!Directory.Exists(result)) 
            {
                Directory.CreateDirectory(result);
            }
            return result;
        }


        private static string GetFolderName(string indexFile, string folderPath)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the index does not fetch external DTDs or entities.
            doc.XmlResolver = null;

            string folderName;

            // 先根据本机Indexs目录下的all.index拿到本机对应的文件夹, 然后再让xml的document对象关联it
            // 通过映射, 找到当前路径所应该对应的文件名.  
            XmlNode rootNode;
            if (File.Exists(indexFile))
            {
                // 说明已经存在映射文件
                doc.Load(indexFile);
                // Takes the document's last node as the root element, which comes after any XML
                // declaration.
                rootNode = doc.LastChild;
                XmlAttribute versionAttribute = rootNode.Attributes["version"];
                if(versionAttribute != null && versionAttribute.Value == "2.0") 
                {
                    // 如果是最新的版本
                    foreach (XmlNode node in rootNode.ChildNodes)
                    {
                        if (node.Name != "pathMapping")
                        {
                            continue;
                        }

                        string metadataPath = node.Attributes["metadataPath"].Value;
                        // Ordinal, case-sensitive comparison, so "C:\Proj", "c:\proj" and
                        // "C:\Proj\" each get their own folder.
                        if (string.Equals(folderPath, metadataPath))
                        {
                            // A found mapping returns early, so the index file is not rewritten.
                            return node.Attributes["folderName"].Value;
                        }
                    }

                    if (rootNode == null) 
                    {
                        rootNode = doc.CreateElement("root");
                        doc.AppendChild(rootNode);
                    }

                    folderName = CreateMappingElement(folderPath, doc, rootNode);
                }
                else 
                {
                    // 否则, 抛弃原来的那个版本的document对象, 新建一个
                    // 这样, 将拥有一个新的文件夹,以前的缓存不可用.元数据对象将重新加载.
                    // 新建xml对象,先把原来的目录删除
                    RemoveOldFolders(rootNode);
                    // The old folders were deleted just before. Replacing the root leaves only
                    // this path's mapping in the file; other roots get new folders when they are
                    // next requested.
                    doc.RemoveChild(rootNode);
                    rootNode = CreateRootElement(folderPath, doc);
                    folderName = CreateMappingElement(folderPath, doc, rootNode);
                }
            }
            else
            {
                // 创建根节点
                rootNode = CreateRootElement(folderPath, doc);
                folderName = CreateMappingElement(folderPath, doc, rootNode);
            }

            // Reached only when a mapping was added, so the file is saved with the new entry.
            doc.Save(indexFile);
            return folderName;
        }

        private static XmlNode CreateRootElement(string folderPath, XmlDocument doc)
        {
            XmlNode rootNode = doc.CreateElement("root");
            doc.AppendChild(rootNode);
            XmlAttribute attr = doc.CreateAttribute("version");
            attr.Value = "2.0";
            rootNode.Attributes.Append(attr);
            return rootNode;
        }

        private static void RemoveOldFolders(XmlNode rootNode)
        {
            foreach (XmlNode mappingNode in rootNode.ChildNodes)
            {
                if (mappingNode.Name != "pathMapping")
                {
                    continue;
                }

                string folderName = mappingNode.Attributes["folderName"].Value;
                try
                {
                    string folderToDelete = Path.Combine(_indexRootPath, folderName);
                    if (Directory.Exists(folderToDelete))
                    {
                        // A recursive delete; failures are ignored so the remaining folders are
                        // still processed.
                        Directory.Delete(folderToDelete, true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static string CreateMappingElement(string folderPath, XmlDocument doc, XmlNode rootNode)
        {
            XmlNode node = doc.CreateElement("pathMapping");
            XmlAttribute attribute = doc.CreateAttribute("metadataPath");
            attribute.Value = folderPath;
            node.Attributes.Append(attribute);
            attribute = doc.CreateAttribute("folderName");
            // A new GUID for every mapping means two roots never share a folder, even when their
            // paths differ only in case.
            string folderName = attribute.Value = Guid.NewGuid().ToString();
            node.Attributes.Append(attribute);
            rootNode.AppendChild(node);
            return folderName;
        }
        #endregion
    }
}
