/*
 * Defines an exception for a failed build and a class that holds the result of one tool run. The
 * constructor that takes a BuildResult keeps only its ToString text, which puts the file name and
 * arguments on one line and the description on the next.
 */
using System;
using System.Runtime.Serialization;

namespace X.CommLib.VisualStudioTools
{
    [Serializable]
    public class BuildFaildException : Exception
    {
        public BuildFaildException() { }
        public BuildFaildException(string message) : base(message) { }
        public BuildFaildException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The result cannot be null here, because ToString is called on it without a check.
        /// </summary>
        public BuildFaildException(string message, BuildResult result) : base(message) { BuildResult = result.ToString(); }
        protected BuildFaildException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// This holds build output as an extra field on the exception. It is not part of the
        /// serialized state.
        /// </summary>
        public string BuildResult
        {
            get;
            set;
        }
    }
}

namespace X.CommLib.VisualStudioTools
{
    /// <summary>
    /// 一次工具运行的结果
    /// </summary>
    public class BuildResult
    {
        public string FileName { get; set; }

        public string Config { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public bool HasDescription
        {
            get { return !string.IsNullOrEmpty(Description); }
        }

        public override string ToString()
        {
            // Config is left out of this text. For example, FileName "a.exe", Arguments "/b" and
            // Description "x" give "a.exe /b", then a line break, then "x".
            return string.Format("{0} {1}{2}{3}", FileName, Arguments, Environment.NewLine, Description);
        }
    }
}
