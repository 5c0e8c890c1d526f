/*
 * Creates an action of a supported type id from a settings file.
 */
using System;

namespace Mivolix.Action
{
    public interface IActionFactory
    {
        bool IsSupportedType(Guid typeId);
        IAction Create(Guid typeId, string fileName);
        Guid[] GetSupportedTypeId();
    }
}
