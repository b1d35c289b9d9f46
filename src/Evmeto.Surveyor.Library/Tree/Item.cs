/*
 * Abstract node of the item tree holding a name, a unique id and an optional folder name;
 * subclasses decide whether children can be added or removed.
 */
namespace Evmeto.Surveyor.Library.Tree
{
    public abstract class Item
    {
        public string Name { get; set; }
        public string UniqueId { get; set; }
        public string FolderName { get; set; }

        public Item(string name, string uniqueId, string folderName)
            : this(name, uniqueId)
        {
            FolderName = folderName;
        }

        /// <summary>
        /// FolderName stays null when this constructor is used alone.
        /// </summary>
        public Item(string name, string uniqueId)
        {
            Name = name;
            UniqueId = uniqueId;
        }

        public abstract void Add(Item item);

        public abstract void Remove(Item item);
    }
}
