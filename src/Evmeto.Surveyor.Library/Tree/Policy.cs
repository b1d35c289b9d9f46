/*
 * Leaf node of the item tree, built with a folder name; Add and Remove always throw
 * NotImplementedException, so only Folder holds children.
 */
using System;

namespace Evmeto.Surveyor.Library.Tree
{
    public class Policy : Item
    {
        public Policy(string name, string uniqueId, string folderName)
            : base(name, uniqueId, folderName)
        {
        }

        public override void Add(Item item)
        {
            throw new NotImplementedException("Cannot add to a policy");
        }

        public override void Remove(Item item)
        {
            throw new NotImplementedException("Cannot remove from a policy");
        }
    }
}
