// Stand-in for the game's HUD objective panel: each frame it asks every objective source (the
// collectObjectiveSources event) what its player should do, keeps one tracker per source and
// kind, rebuilds a tracker's text when it says it is dirty, and prints the panel as
// "[Objective] text" whenever its text changes. Also the HUD overlay namespace the plug-in imports.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.UI
{
    public partial class ObjectivePanelController : MonoBehaviour
    {
        public partial struct ObjectiveSourceDescriptor : IEquatable<ObjectiveSourceDescriptor>
        {
            public UnityEngine.Object source;
            public CharacterMaster master;
            public Type objectiveType;

            public bool Equals(ObjectiveSourceDescriptor other) =>
                source == other.source && master == other.master && objectiveType == other.objectiveType;
            public override bool Equals(object obj) => obj is ObjectiveSourceDescriptor other && Equals(other);
            public override int GetHashCode() => (source ? source.GetHashCode() : 0) ^ (objectiveType?.GetHashCode() ?? 0);
        }

        public abstract partial class ObjectiveTracker
        {
            public ObjectiveSourceDescriptor sourceDescriptor;
            public bool isPrimary;
            protected string baseToken = "";
            protected string cachedString;

            public string text => cachedString;
            public virtual bool shouldConsiderComplete => true;

            public virtual string GenerateString() => Language.GetString(baseToken);

            public virtual bool IsDirty() => cachedString == null;

            internal void Refresh()
            {
                if (IsDirty())
                    cachedString = GenerateString();
            }
        }

        public static event Action<CharacterMaster, List<ObjectiveSourceDescriptor>> collectObjectiveSources;

        // The player whose objectives are shown.
        [NonSerialized]
        public CharacterMaster master;

        readonly List<ObjectiveSourceDescriptor> sources = new List<ObjectiveSourceDescriptor>();
        readonly List<ObjectiveTracker> trackers = new List<ObjectiveTracker>();
        string shown = "";

        void Update()
        {
            sources.Clear();
            collectObjectiveSources?.Invoke(master, sources);
            trackers.RemoveAll(t => !sources.Contains(t.sourceDescriptor));
            foreach (var source in sources)
            {
                if (trackers.Any(t => t.sourceDescriptor.Equals(source)))
                    continue;
                var tracker = (ObjectiveTracker)Activator.CreateInstance(source.objectiveType, true);
                tracker.sourceDescriptor = source;
                trackers.Add(tracker);
            }
            foreach (var tracker in trackers)
                tracker.Refresh();
            string text = string.Join(" | ", trackers.Select(t => t.text));
            if (text == shown)
                return;
            shown = text;
            if (text.Length > 0)
                System.Console.WriteLine("[Objective] " + text);
        }
    }
}

namespace RoR2.HudOverlay
{
    // Where HUD overlays are kept. The plug-in imports the namespace but adds no overlay.
    public static partial class HudOverlayManager
    {
    }
}
