/*
 * Defines the glide item: two shared materials, the tuning constants, and the box layouts for one
 * wing. The closed pickup model here and the open wings ElytraBehavior builds on a character both
 * use those layouts. Init must run before any behavior builds wings, because MakeWing reads
 * membrane and frame. forceGlideUntil is a single static shared by every behavior on this machine,
 * and only bodies with effective authority read it.
 */
using RoR2;
using UnityEngine;

namespace TheEndMod.Items
{
    internal static class Elytra
    {
        public const string Name = "Elytra";
        public static ItemDef itemDef;

        /// <summary>
        /// Set in Init and reused for every pair of wings ElytraBehavior builds.
        /// </summary>
        public static Material membrane;
        public static Material frame;

        // Speed of the glide, as a multiple of your movement speed
        public const float BaseSpeedMult = 1.6f;
        /// <summary>
        /// At 3 stacks the multiplier is 1.6 + 0.3 × 2 = 2.2 times movement speed.
        /// </summary>
        public const float StackSpeedMult = 0.3f; // per additional stack
        /// <summary>
        /// ElytraBehavior divides this by 1 + 0.2 per extra stack, so 3 stacks sink at 2.6 / 1.4,
        /// about 1.86.
        /// </summary>
        public const float BaseSink = 2.6f;       // metres per second, at rest

        public static void Init()
        {
            membrane = Assets.Lit("matElytraMembrane", PixelTextures.Membrane, Color.white, 0.3f,
                PixelTextures.Membrane, new Color(0.45f, 0.30f, 0.65f), 0.25f);
            frame = Assets.Lit("matElytraFrame", PixelTextures.Obsidian, Color.white, 0.5f);

            itemDef = EndItems.MakeItem(Name, EndItems.Tier3,
                new[] { ItemTag.Utility }, Icon(), PickupModel());
            EndItems.Tokens(Name, Name,
                "Hold Jump while falling to glide. No more fall damage.",
                "Hold <style=cIsUtility>Jump</style> while falling to spread your wings and <style=cIsUtility>glide</style> " +
                "at <style=cIsUtility>160%</style> <style=cStack>(+30% per stack)</style> of your movement speed, " +
                "sinking slowly. Steer with your view and look down to <style=cIsUtility>dive</style> faster. " +
                "You take no <style=cIsUtility>fall damage</style>.",
                "<style=cMono>// Salvaged from a ship moored at the edge of The End //</style>\n\n" +
                "The membrane is thin as paper and colder than the void around it. Fold it, and it is a cloak. " +
                "Spread it, and the dark stops being a place you can fall into.\n\n" +
                "Whoever wore it last never came back down.");
        }

        /// <summary>
        /// side is 1 for the right wing and -1 for the left, and it mirrors only x. Each box
        /// overlaps the next: the first spans y 0 to -6, the second -5 to -11.
        /// </summary>
        public static void WingBoxes(MeshUtil.BoxBuilder b, float side)
        {
            // Local, before this part is tilted: long on y,
            // flat on z so the membrane catches the wind.
            // Built from overlaps, so there are no seams along its length.
            b.Box(new Vector3(1.5f * side, -3f, 0f), new Vector3(3f, 6f, 0.8f));
            b.Box(new Vector3(3f * side, -8f, 0f), new Vector3(5f, 6f, 0.8f));
            b.Box(new Vector3(4f * side, -13f, 0f), new Vector3(6f, 5f, 0.8f));
            b.Box(new Vector3(4.5f * side, -17f, 0f), new Vector3(5f, 4f, 0.8f));
            b.Box(new Vector3(4.5f * side, -20f, 0f), new Vector3(3f, 3f, 0.8f));
        }

        /// <summary>
        /// Uses the same side convention. The rib runs from y 0 to -18 and is centred 0.4 forward
        /// in z with depth 1, so it reaches past the front face of the 0.8-thick membrane.
        /// </summary>
        public static void RibBoxes(MeshUtil.BoxBuilder b, float side)
        {
            // Rib, nearest the body by X, and the cross-spar at the shoulder
            b.Box(new Vector3(0.5f * side, -9f, 0.4f), new Vector3(1f, 18f, 1f));
            b.Box(new Vector3(2f * side, -1f, 0.4f), new Vector3(3f, 1.2f, 1.2f));
        }

        private static GameObject PickupModel()
        {
            return EndItems.PickupModel("PickupElytra", 0.07f, mdl =>
            {
                // Closed, as shown on the ground
                EndItems.Mesh(mdl, "WingR", membrane, b => WingBoxes(b, 1f), new Vector3(1f, 10f, 0f),
                    Quaternion.Euler(0f, 0f, 35f));
                EndItems.Mesh(mdl, "WingL", membrane, b => WingBoxes(b, -1f), new Vector3(-1f, 10f, 0f),
                    Quaternion.Euler(0f, 0f, -35f));
                // The ribs share their wing's pivot and tilt, so each rib stays on its membrane;
                // change both together or they come apart.
                EndItems.Mesh(mdl, "RibR", frame, b => RibBoxes(b, 1f), new Vector3(1f, 10f, 0f),
                    Quaternion.Euler(0f, 0f, 35f));
                EndItems.Mesh(mdl, "RibL", frame, b => RibBoxes(b, -1f), new Vector3(-1f, 10f, 0f),
                    Quaternion.Euler(0f, 0f, -35f));
            }, new Color(0.7f, 0.5f, 1f));
        }

        private static Sprite Icon()
        {
            return PixelArt.Icon(new[]
            {
                "................",
                "......K..K......",
                ".....KDK.KDK....",
                "....KDGK..KGDK..",
                "...KDGGK..KGGDK.",
                "..KDGGLK..KLGGDK",
                "..KDGLLK..KLLGDK",
                ".KDGGLLK..KLLGGD",
                ".KDGLLPK..KPLLGD",
                ".KDGLLPK..KPLLGD",
                ".KDGLPPK..KPPLGD",
                "..KDGLPK..KPLGDK",
                "..KDGGLK..KLGGDK",
                "...KDGK....KGDK.",
                "....KK......KK..",
                "................",
            }, EndItems.Pal(('K', 30, 26, 40), ('D', 84, 78, 102), ('G', 138, 132, 156),
                ('L', 176, 168, 196), ('P', 150, 110, 200)), new Color(0.75f, 0.55f, 1f, 0.9f));
        }

        /// <summary>While greater than the current time, the glide is wanted as if Jump were held.</summary>
        public static float forceGlideUntil = -1f;
    }
}
