using System;
using System.Xml;
using System.Xml.XPath;

using X.CommLib.Miscellaneous;

namespace X.CommLib.Xml
{
    /// <summary>
    /// 将Xml文档的读取线性化
    /// </summary>
    public class XmlValueReader
    {
        /// <summary>
        /// Every instance read is resolved relative to this node; it is null when rootXPath matches
        /// nothing, and later reads then throw.
        /// </summary>
        readonly XPathNavigator _navigator;
        /// <summary>
        /// 将Xml文档读取成线性化数据
        /// </summary>
        /// <param name="path">文档的路径</param>
        /// <param name="rootXPath">根节点的Xpath路径</param>
        public XmlValueReader(string path, string rootXPath = null)
            : this(LoadXmlDocument(path), rootXPath)
        {

        }

        /// <summary>
        /// 将Xml文档读取成线性化数据
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="rootXPath">根节点的Xpath路径</param>
        public XmlValueReader(XPathNavigator navigator, string rootXPath = null)
        {
            // An empty or null rootXPath keeps the document navigator itself as the root.
            this._navigator = string.IsNullOrEmpty(rootXPath) ? navigator : navigator.SelectSingleNode(rootXPath);
        }

        /// <summary>
        /// 将Xml文档读取成线性化数据
        /// </summary>
        /// <param name="document">数据源</param>
        /// <param name="rootXPath">根节点的Xpath路径</param>
        public XmlValueReader(XmlDocument document, string rootXPath = null)
            : this(document.CreateNavigator(), rootXPath)
        {
        }

        /// <summary>
        /// 读取节点的文本表示
        /// </summary>
        /// <param name="xpath">节点路径</param>
        /// <param name="defValue">节点不存在时的返回数据</param>
        /// <returns></returns>
        public string ReadNodeString(string xpath, string defValue = "")
        {
            return ReadNodeString(this._navigator, xpath, defValue);
        }

        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="node">节点XPath</param>
        /// <param name="attr">属性</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public T ReadAttributeValue<T>(string node, string attr, T defaultValue = default(T))
        {
            return ReadAttributeValue<T>(_navigator, node, attr, defaultValue);
        }

        /// <summary>
        /// 读取节点的值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="xpath">节点路径</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public T ReadNodeValue<T>(string xpath, T defaultValue = default(T))
        {
            return ReadNodeValue<T>(_navigator, xpath, defaultValue);
        }

        static XmlDocument LoadXmlDocument(string path)
        {
            XmlDocument document = new XmlDocument();
            // External entities and DTDs are not fetched while loading.
            document.XmlResolver = null;
            document.Load(path);
            return document;
        }

        /// <summary>
        /// 读取节点的文本表示
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="xpath">节点路径</param>
        /// <param name="defValue">节点不存在时的返回数据</param>
        /// <returns></returns>
        public static string ReadNodeString(XPathNavigator navigator, string xpath, string defValue = "")
        {
            string value = ReadNodeValue<string>(navigator, xpath, defValue);
            // Only non-empty results are trimmed, so a null default comes back as null rather than
            // throwing.
            return string.IsNullOrEmpty(value) ? value : value.Trim();
        }

        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="nodeXpath">节点XPath</param>
        /// <param name="attr">属性</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static T ReadAttributeValue<T>(XPathNavigator navigator, string nodeXpath, string attr, T defaultValue = default(T))
        {
            XPathNavigator node = ReadNode(navigator, nodeXpath);
            if (node != null)
            {
                return ReadAttributeValue<T>(node, attr, defaultValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// 读取属性值
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="attr">属性</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns></returns>
        public static T ReadAttributeValue<T>(XPathNavigator navigator, string attr, T defaultValue = default(T))
        {
            // Builds an attribute XPath such as "@id" relative to the given node; attr must be a
            // plain name.
            string xpath = string.Format("@{0}", attr);
            return ReadNodeValue<T>(navigator, xpath, defaultValue);
        }

        /// <summary>
        /// 读取节点的值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="navigator">数据源</param>
        /// <param name="xPath">节点路径</param>
        /// <param name="defaultValue">节点不存在时的默认值</param>
        /// <returns></returns>
        public static T ReadNodeValue<T>(System.Xml.XPath.XPathNavigator navigator, string xPath, T defaultValue = default(T))
        {
            // The default applies only when the node is missing; if it exists but cannot be
            // converted, default(T) is passed to Convert, not defaultValue.
            XPathNavigator node = ReadNode(navigator, xPath);
            if (node == null)
                return defaultValue;

            string value = node.Value;

            return ObjectDetailOutput.Convert<T>(value, default(T));
        }

        /// <summary>
        /// 读取指定路径的节点
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="xPath">节点路径</param>
        /// <returns></returns>
        public static XPathNavigator ReadNode(System.Xml.XPath.XPathNavigator navigator, string xPath)
        {
            // Returns the first match in document order, or null when there is none.
            return navigator.SelectSingleNode(xPath);
        }
        /// <summary>
        /// 读取指定路径的节点
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="xPath">节点路径</param>
        /// <returns></returns>
        public static XPathNavigator[] ReadNodes(System.Xml.XPath.XPathNavigator navigator, string xPath)
        {
            System.Collections.Generic.List<XPathNavigator> nodeList = new System.Collections.Generic.List<XPathNavigator>();
            // Every match is copied into an array so callers can index it and hold it after the
            // iterator is gone.
            XPathNodeIterator xPathNodeIterator = navigator.Select(xPath);
            foreach (XPathNavigator item in xPathNodeIterator)
            {
                nodeList.Add(item);
            }
            return nodeList.ToArray();
        }
        /// <summary>
        /// 判断是否具有指定的节点
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="xPath">节点的Xpath路径</param>
        /// <returns>是否具有节点</returns>
        public static bool Exists(System.Xml.XPath.XPathNavigator navigator, string xPath)
        {
            XPathNavigator node = navigator.SelectSingleNode(xPath);
            return node != null;
        }
        /// <summary>
        /// 判断节点是否具有子节点
        /// </summary>
        /// <param name="navigator">数据源</param>
        /// <param name="xPath">节点Xpath的路径</param>
        /// <returns>是否具有子节点</returns>
        public static bool HasChildren(System.Xml.XPath.XPathNavigator navigator, string xPath)
        {
            XPathNavigator node = navigator.SelectSingleNode(xPath);
            // A missing node counts as having no children rather than throwing.
            return node != null && node.HasChildren;
        }
    }
}
