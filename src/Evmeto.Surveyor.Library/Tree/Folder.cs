/*
 * Branch node of the item tree that keeps its children in insertion order, enumerates them in that
 * order and can search its whole subtree for a Policy.
 */
using System.Collections;
using System.Collections.Generic;

namespace Evmeto.Surveyor.Library.Tree
{
    public class Folder : Item, IEnumerable<Item>
    {
        private readonly List<Item> _children = new List<Item>();

        public Folder(string name, string uniqueId)
            : base(name, uniqueId)
        {
        }

        public IEnumerator<Item> GetEnumerator()
        {
            foreach (var child in _children)
                yield return child;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override void Add(Item item)
        {
            _children.Add(item);
        }

        public override void Remove(Item item)
        {
            // List.Remove drops only the first occurrence and does nothing when the item is
            // absent.
            _children.Remove(item);
        }

        /// <summary>
        /// Depth-first search that stops at the first Policy found; a subfolder without policies is
        /// skipped and the scan goes on, so an empty folder yields false.
        /// </summary>
        public bool ContainsPolicies()
        {
            foreach (var child in _children)
            {
                if (child is Folder)
                {
                    if ((child as Folder).ContainsPolicies() == false)
                        continue;

                    return true;
                }
                else if (child is Policy)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
