using System;
using System.Collections.Generic;

namespace FbxFileUtils
{
    /// <summary>
    /// Each constructor gives the location in a different form: a byte offset for binary parsing, a
    /// line and column for ASCII parsing, or a slash-joined node path. Stack.ToArray lists the most
    /// recently pushed name first. A negative propertyID leaves out the bracketed index.
    /// </summary>
    public class FbxException : Exception
    {
        /// <summary>
        /// Called to create a new exception for binary parser errors
        /// </summary>
        /// <param name="position">The byte position of the error</param>
        /// <param name="message">the error message</param>
        public FbxException(long position, string message) : base($"{message}, near offset {position}") { }

        /// <summary>
        /// Called to create a new exception for ASCII parser errors
        /// </summary>
        /// <param name="line">The line at which the exception occured</param>
        /// <param name="column">The column currently being read</param>
        /// <param name="message">the error message</param>
        public FbxException(int line, int column, string message) : base($"{message}, near line {line} column {column}") { }

        /// <summary>
        /// Called to create a new exception for any errors
        /// </summary>
        /// <param name="nodePath">the path of the node, or node property at which the exception occured</param>
        /// <param name="propertyID">if the exception occured at a node property, the ID of that property should be included.</param>
        /// <param name="message">The error message</param>
        public FbxException(Stack<string> nodePath, int propertyID, string message) : base(message + ", at " + string.Join("/", nodePath.ToArray()) + (propertyID < 0 ? "" : $"[{propertyID}]"))
        {
        }
    }
}
