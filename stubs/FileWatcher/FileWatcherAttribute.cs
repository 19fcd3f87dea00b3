// Stand-in for the host library Awoo.FileWatcher.Core: marks a class as a watcher the host lists.
using System;

namespace Awoo.FileWatcher.Core
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FileWatcherAttribute : Attribute
    {
        public FileWatcherAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }
}
