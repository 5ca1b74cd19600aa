// Stand-in for the game's navigation data: a NodeGraph is a list of node positions, each with
// the hulls that do not fit there; the queries pick nodes by distance and hull. No paths.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    // One bit per HullClassification: 1 << (int)hull.
    [Flags]
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4,
    }
}

namespace RoR2.Navigation
{
    public partial class NodeGraph : ScriptableObject
    {
        [Serializable]
        public partial struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
        }

        public partial struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);

            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }

            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex other && Equals(other);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        public Node[] nodes = new Node[0];

        // A node fits a mask when none of the mask's hulls is forbidden there.
        private bool Fits(int i, HullMask mask) => (nodes[i].forbiddenHulls & mask) == HullMask.None;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (nodeIndex.nodeIndex < 0 || nodeIndex.nodeIndex >= nodes.Length)
            {
                position = Vector3.zero;
                return false;
            }
            position = nodes[nodeIndex.nodeIndex].position;
            return true;
        }

        // Nodes whose distance from position is between minRange and maxRange.
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            var found = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
            {
                float d = Vector3.Distance(nodes[i].position, position);
                if (d >= minRange && d <= maxRange && Fits(i, hullMask)) found.Add(new NodeIndex(i));
            }
            return found;
        }

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance)
        {
            var mask = (HullMask)(1 << (int)hullClassification);
            NodeIndex best = NodeIndex.invalid;
            float bestDistance = maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                float d = Vector3.Distance(nodes[i].position, position);
                if (d <= bestDistance && Fits(i, mask))
                {
                    bestDistance = d;
                    best = new NodeIndex(i);
                }
            }
            return best;
        }

        /// <summary>
        /// Every node that fits the mask is returned, whereas the game's graph also leaves out
        /// nodes behind closed gates; this stub has no gates.
        /// </summary>
        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask)
        {
            var found = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
                if (Fits(i, hullMask)) found.Add(new NodeIndex(i));
            return found;
        }
    }
}
