// Stand-in for the game's per-stage scene data: SceneInfo holds the stage's ground node graph
// (the live one is SceneInfo.instance), and SpawnPoint marks where players may start.
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        public NodeGraph groundNodes;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public partial class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> instancesList = new List<SpawnPoint>();
        public static IReadOnlyList<SpawnPoint> readOnlyInstancesList => instancesList;

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }
    }
}
