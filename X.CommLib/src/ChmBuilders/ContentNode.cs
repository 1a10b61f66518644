/*
 * Holds a tree of table-of-contents entries, each with a display name, a relative path and its own
 * list of child entries. Children come either from AddNodes or from a directory scan, where
 * LoadNodesFromDirectory turns each matching file into a leaf node named after the file without
 * its extension. The child list stays private. Nods hands out a new array on each read, so callers
 * cannot change the tree through it. SimpleChmBuilder walks the tree through Nods when it writes
 * the contents file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using X.CommLib.Miscellaneous;

namespace X.CommLib.ChmBuilders
{
    /// <summary>
    /// 目录节点
    /// </summary>
    public class ContentNode
    {
        /// <summary>
        /// Leaves Name and Path null. LoadNodesFromDirectory uses this constructor with an object
        /// initializer.
        /// </summary>
        public ContentNode()
        {

        }

        /// <summary>
        /// 初始化 <see cref="ContentNode"/> 实例
        /// </summary>
        /// <param name="name"></param>
        /// <param name="path"></param>
        public ContentNode(string name, string path)
        {
            this.Name = name;

            this.Path = path;
        }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 相对路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Owned child list, changed only by LoadFromDirectory, AddNodes and CleanNodes. Duplicates
        /// and insertion order are kept as given.
        /// </summary>
        private readonly List<ContentNode> _childNodes = new List<ContentNode>();

        /// <summary>
        /// 子路径
        /// </summary>
        public ContentNode[] Nods
        {
            // Each read copies the list into a new array, so adding to or replacing items in the
            // returned array does not affect this node.
            get { return _childNodes.ToArray(); }
        }

        /// <summary>
        /// 从目录中加载节点列表
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="basePath">相对路径</param>
        /// <param name="searchPatterns"></param>
        public void LoadFromDirectory(string directory, string basePath, params string[] searchPatterns)
        {
            ContentNode[] nodes = LoadNodesFromDirectory(directory, basePath, searchPatterns);

            // Appends to any existing children rather than replacing them. The loaded nodes are
            // leaves with no children of their own.
            _childNodes.AddRange(nodes);
        }

        /// <summary>
        /// 从目录中加载节点列表
        /// </summary>
        /// <param name="directory">目录</param>
        /// <param name="basePath">相对路径</param>
        /// <param name="searchPatterns"></param>
        /// <returns></returns>
        public static ContentNode[] LoadNodesFromDirectory(string directory, string basePath, params string[] searchPatterns)
        {
            List<string> filePaths = new List<string>();

            //所有文件均满足条件
            if (searchPatterns.Length == 0)
            {
                // With no patterns, every file directly in the directory is taken. Subdirectories
                // are not searched.
                filePaths.AddRange(Directory.GetFiles(directory));
            }
            else
            {
                // Each pattern is queried separately, so a file matching two patterns is added
                // twice and yields two nodes.
                Array.ForEach(searchPatterns,
                    searchPattern => { filePaths.AddRange(Directory.GetFiles(directory, searchPattern)); });
            }

            //取相对路径
            filePaths = filePaths.ConvertAll(filePath => AppPathBase.MakeRelativePath(directory, filePath, true));

            //添加基路径
            if (!string.IsNullOrEmpty(basePath))
            {
                // Prefixes each relative path with basePath. For example, if the relative path is
                // a.html and basePath is docs, the result is docs\a.html on Windows.
                filePaths = filePaths.ConvertAll(filePath => System.IO.Path.Combine(basePath, filePath));
            }

            //转换成节点
            var nodes = filePaths.ConvertAll(filePath => new ContentNode
                                                      {
                                                          Name = System.IO.Path.GetFileNameWithoutExtension(filePath),
                                                          Path = filePath,
                                                      });

            // The name is the file name without its extension, so docs\report.html becomes a node
            // named report with Path docs\report.html.
            return nodes.ToArray();
        }

        /// <summary>
        /// 添加节点
        /// </summary>
        /// <param name="nodes"></param>
        public void AddNodes(params ContentNode[] nodes)
        {
            // Nodes are appended in the order given. A null array makes AddRange throw
            // ArgumentNullException.
            this._childNodes.AddRange(nodes);
        }

        /// <summary>
        /// 清除节点
        /// </summary>
        public void CleanNodes()
        {
            // Removes only the direct children. Detached nodes keep their own subtrees.
            this._childNodes.Clear();
        }
    }
}
