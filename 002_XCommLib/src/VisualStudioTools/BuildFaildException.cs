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
