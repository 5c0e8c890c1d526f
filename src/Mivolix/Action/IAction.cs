/*
 * Contract between a capture host and an action: the host hands in files with AddFile, listens to
 * ProgressChanged, calls DoAction and keeps the settings with Save.
 */
using System;
using System.ComponentModel;

namespace Mivolix.Action
{
    public interface IAction
    {
        Guid Id { get; set; }
        string Name { get; set; }
        Guid TypeId { get; }
        string Folder { get; set; }
        void AddFile(IFileInfo fileInfo);
        bool Cancel();
        void DoAction();
        event ProgressChangedEventHandler ProgressChanged;
        void Save(string fileName);
        void SetParameter(string name, object value);
    }
}
