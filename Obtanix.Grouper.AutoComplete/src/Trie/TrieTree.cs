/*
 * A prefix tree of words with autocomplete. AddWord and Exists match characters exactly, while
 * FindNode can match either case. The two AutoComplete methods locate the prefix node, collect
 * word nodes beneath it through Node's collectors and turn each back into text via Node.ToString,
 * so results keep the stored casing rather than the search's.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtanix.Grouper.AutoComplete.Trie
{
    public class TrieTree
    {
        private readonly Node _headNode = new Node('\0', null);

        /// <summary>
        /// Creates any missing nodes along the path and marks the last one. Adding a word twice
        /// changes nothing, and an empty string marks the head node.
        /// </summary>
        public void AddWord(string value)
        {
            var node = _headNode;
            for (var i = 0; i < value.Length; i++)
            {
                if (!node.ChildNodes.ContainsKey(value[i]))
                { node.ChildNodes.Add(value[i], new Node(value[i], node)); }
                node = node.ChildNodes[value[i]];
            }
            node.CompletedWord = true;
        }

        /// <summary>
        /// True only for a whole stored word: after AddWord("abc"), Exists("ab") is false.
        /// </summary>
        public bool Exists(string value)
        {
            var node = _headNode;
            for (var i = 0; i < value.Length; i++)
            {
                if (!node.ChildNodes.ContainsKey(value[i]))
                { return false; }
                else
                { node = node.ChildNodes[value[i]]; }
            }
            return node.CompletedWord;
        }

        private Node FindNode(string partialString, bool caseSensitive)
        {
            var node = _headNode;
            // A null prefix leaves the head node in place, so every stored word is a candidate.
            if (partialString != null)
            {
                var lower = partialString.ToLower();
                var upper = partialString.ToUpper();
                for (var i = 0; i < partialString.Length; i++)
                {
                    Node c = null;
                    if (caseSensitive)
                    {
                        if (!node.ChildNodes.TryGetValue(partialString[i], out c))
                        { return null; }
                    }
                    else
                    {
                        // The lowercase form is tried first, so where both "a" and "A" children
                        // exist, only the lowercase branch is followed.
                        if (!node.ChildNodes.TryGetValue(lower[i], out c)
                            && !node.ChildNodes.TryGetValue(upper[i], out c))
                        {
                            return null;
                        }
                    }
                    node = c;
                }
            }
            return node;
        }

        public IEnumerable<string> AutoCompleteBreadth(string partialString, bool caseSensitive = false, int maxReturn = 10)
        {
            var queue = new Queue<Node>();
            var node = FindNode(partialString, caseSensitive);
            if (node != null)
            {
                // The prefix itself counts when it is a stored word.
                if (node.CompletedWord)
                { queue.Enqueue(node); }
                foreach (var child in node.ChildNodes)
                {
                    if (queue.Count >= maxReturn)
                    { break; }
                    if (child.Value.CompletedWord)
                    { queue.Enqueue(child.Value); }
                    else
                    {
                        // A child that is a word contributes itself and nothing below it. Any
                        // other child contributes only its first word found depth-first, since
                        // counter is 1. With "abx", "aby" and "ac" stored, prefix "a" gives "abx"
                        // and "ac".
                        var counter = 1;
                        child.Value.GetChildWordNodes(queue, ref counter);
                    }
                }
            }
            return queue.Select(t => t.ToString());
        }

        public IEnumerable<string> AutoComplete(string partialString, bool caseSensitive = false, int maxReturn = 10)
        {
            var queue = new Queue<Node>();
            var node = FindNode(partialString, caseSensitive);
            if (node != null)
            {
                if (node.CompletedWord)
                { queue.Enqueue(node); }
                // maxReturn is passed by ref and used up as the counter, so the limit covers the
                // whole subtree search.
                node.GetChildWordNodes(queue, ref maxReturn);
            }
            return queue.Select(t => t.ToString());
        }
    }
}
