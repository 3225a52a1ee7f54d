using System;

namespace DRAVALIN.CommonUtility
{
    /// <summary>
    /// An exception of the framework, made from a message.
    /// </summary>
    public class UtException : Exception
    {
        public UtException(string aMessage)
            : base(aMessage)
        {
        }
    }
}
