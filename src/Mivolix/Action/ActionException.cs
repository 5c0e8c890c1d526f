/*
 * An Exception that carries only a message; DoAction failures surface as this type.
 */
using System;

namespace Mivolix.Action
{
    public class ActionException : Exception
    {
        public ActionException(string message)
            : base(message)
        {
        }
    }
}
