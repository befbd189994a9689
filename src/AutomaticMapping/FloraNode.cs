using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// Marks a flora object the module has seen. Flora of one kind within FloraPinMergeRange of
    /// each other, directly or through others, is one patch: a FloraNetwork.
    /// </summary>
    internal sealed class FloraNode : MonoBehaviour, IScopedComponent
    {
        private static readonly Dictionary<ZDOID, FloraNode> Nodes = new Dictionary<ZDOID, FloraNode>();

        public int ScopeGeneration { get; set; }

        internal string Identify { get; private set; }
        internal ZDOID Id { get; private set; }
        internal Component Target { get; private set; }
        internal FloraNetwork Network { get; set; }
        internal Vector3 Position => transform.position;

        internal static IEnumerable<FloraNode> All => Nodes.Values;

        internal static FloraNode Find(ZDOID id)
        {
            return Nodes.TryGetValue(id, out FloraNode node) && node ? node : null;
        }

        internal bool IsValid()
        {
            return this && Network != null;
        }

        internal void Initialize(string identify, ZDOID id, Component target)
        {
            if (Network != null)
            {
                return;
            }

            Identify = identify;
            Id = id;
            Target = target;
            Nodes[id] = this;
            FloraNetwork.Join(this);
        }

        public void OnScopeDetaching()
        {
            Leave();
        }

        private void OnDestroy()
        {
            Leave();
        }

        private void Leave()
        {
            if (Network == null)
            {
                return;
            }

            Nodes.Remove(Id);
            FloraNetwork network = Network;
            Network = null;
            network.Remove(this);
        }

        /// <summary>Lets go of every node at once, leaving no network behind.</summary>
        internal static void Clear()
        {
            foreach (FloraNode node in Nodes.Values)
            {
                node.Network = null;
            }

            Nodes.Clear();
        }
    }

    internal sealed class FloraNetwork
    {
        private readonly List<FloraNode> _nodes = new List<FloraNode>();

        internal int NodeCount => _nodes.Count;

        internal IEnumerable<FloraNode> EnumerateNodes()
        {
            return _nodes;
        }

        /// <summary>
        /// Puts a node in a network of its own and merges into it every network with a node of the
        /// same kind in range.
        /// </summary>
        internal static void Join(FloraNode node)
        {
            var network = new FloraNetwork();
            network.Add(node);
            float range = Config.FloraPinMergeRange;
            foreach (FloraNode other in FloraNode.All.ToList())
            {
                if (other && other.Network != null && other.Network != network && other.Identify == node.Identify
                    && Vector3.Distance(other.Position, node.Position) <= range)
                {
                    foreach (FloraNode member in other.Network._nodes.ToList())
                    {
                        network.Add(member);
                    }
                }
            }
        }

        private void Add(FloraNode node)
        {
            node.Network = this;
            _nodes.Add(node);
        }

        // The others may have been joined only through the node that left, so they join anew.
        internal void Remove(FloraNode node)
        {
            _nodes.Remove(node);
            List<FloraNode> rest = _nodes.ToList();
            _nodes.Clear();
            foreach (FloraNode member in rest)
            {
                member.Network = null;
            }

            foreach (FloraNode member in rest)
            {
                if (member)
                {
                    Join(member);
                }
            }
        }
    }
}
