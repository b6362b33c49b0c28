using System;

namespace PelmeVan
{
    /// <summary>
    /// Generic PelmeVan Exception 
    /// </summary>
    public class PelmeVanException : ApplicationException
    {
        public PelmeVanException()
        {

        }
        public PelmeVanException(string message) : base(message)
        {

        }
    }

    /// <summary>
    /// Thrown when an XMLInfo parsing error occurs
    /// </summary>
    public class XMLInfoParseException : PelmeVanException
    {
        public XMLInfoParseException()
        {

        }
        public XMLInfoParseException(string message) : base(message)
        {

        }
    }
}
