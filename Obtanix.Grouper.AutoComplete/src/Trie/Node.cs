/*
 * A trie node holds one character, a link to its parent, children keyed by the next character, and
 * a flag for whether the path ending here is a stored word. The two collectors share a ref counter
 * across their recursion, so one limit caps the results from the whole subtree.
 */
using System.Collections.Generic;
using System.Text;

namespace Obtanix.Grouper.AutoComplete.Trie
{
    internal class Node
    {
        public readonly char Letter;
        public Node ParentNode;
        public Dictionary<char, Node> ChildNodes;
        public bool CompletedWord;

        public Node(char letter, Node parent)
        {
            Letter = letter;
            ParentNode = parent;
            CompletedWord = false;
            ChildNodes = new Dictionary<char, Node>();
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // Walks up to the root, which is left out because it has no parent, prepending
            // letters: the node for 'c' under 'a' then 'b' gives "abc".
            for (Node nd = this; nd.ParentNode != null; nd = nd.ParentNode)
            {
                builder.Insert(0, nd.Letter);
            }
            return builder.ToString();
        }

        /// <summary>
        /// At each node the word children are enqueued first, then each child is recursed into, so
        /// a node's direct words come before words deeper below it.
        /// </summary>
        public void GetChildWordNodesBreadth(Queue<Node> queue, ref int counter)
        {
            foreach (var child in ChildNodes.Values)
            {
                if (counter <= 0)
                { return; }
                if (child.CompletedWord)
                {
                    queue.Enqueue(child);
                    counter--;
                }
            }
            if (counter > 0)
            {
                foreach (var child in ChildNodes.Values)
                {
                    child.GetChildWordNodesBreadth(queue, ref counter);
                }
            }
        }

        /// <summary>
        /// Pre-order depth-first: each word child is enqueued before its own descendants, and this
        /// node itself is never enqueued.
        /// </summary>
        public void GetChildWordNodes(Queue<Node> queue, ref int counter)
        {
            foreach (var child in ChildNodes.Values)
            {
                if (counter <= 0)
                { return; }
                if (child.CompletedWord)
                {
                    queue.Enqueue(child);
                    counter--;
                }
                child.GetChildWordNodes(queue, ref counter);
            }
        }
    }
}
