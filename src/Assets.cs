/*
 * Builds materials on the game's standard shader, loaded once through Addressables and cached.
 * Load is a blocking Addressables helper. Lit reads the shader through HGStandard, so the first
 * material built pays for the shader load.
 */
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace TheEndMod
{
    internal static class Assets
    {
        static Shader hgStandard;

        /// <summary>The game's standard shader.</summary>
        public static Shader HGStandard
        {
            get
            {
                // Unity's bool check on Object is also false for a destroyed shader, so a
                // destroyed shader is loaded again, not just a never-loaded one.
                if (!hgStandard)
                    return hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
                return hgStandard;
            }
        }

        /// <summary>Synchronous addressables load.</summary>
        public static T Load<T>(string address) where T : UnityEngine.Object
        {
            return Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
        }

        public static Material Lit(string name, Texture2D albedo, Color tint, float smoothness = .1f, Texture2D emission = null, Color? emissionColor = null, float emissionPower = 0f)
        {
            var m = new Material(HGStandard) { name = name };
            m.SetTexture("_MainTex", albedo);
            m.SetColor("_Color", tint);
            m.SetFloat("_Smoothness", smoothness);
            // Specular strength follows smoothness at half its value, so the default 0.1 gives
            // 0.05.
            m.SetFloat("_SpecularStrength", smoothness * .5f);
            // Either an emission texture or a colour turns emission on. With only a colour,
            // PixelTextures.White stands in as the texture. With only a texture, the colour
            // defaults to white.
            if (emission || emissionColor.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmTex", emission ? emission : PixelTextures.White);
                m.SetColor("_EmColor", emissionColor ?? Color.white);
                m.SetFloat("_EmPower", emissionPower);
            }
            return m;
        }
    }
}
