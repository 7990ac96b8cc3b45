using UnityEngine;

namespace PortalFlare
{
    /// <summary>
    /// The colours that PortalRenderer puts on a portal, all drawn from one base colour.
    /// </summary>
    internal sealed class PortalColorSet
    {
        internal Color PointLight;
        internal Color Start1;
        internal Color Start2;
        internal Gradient Gradient;

        /// <summary>
        /// The same seed always gives the same set. The seed is spread with a multiplicative hash
        /// before it picks the hue, so neighbouring seeds land far apart on the colour wheel; its
        /// low byte sets the saturation between 0.7 and 1, and the value is always full.
        /// </summary>
        internal static PortalColorSet FromSeed(int seed)
        {
            uint spread = unchecked((uint)seed * 2654435761u);
            float hue = (spread >> 8) / 16777216f;
            float saturation = 0.7f + (spread & 0xFF) / 255f * 0.3f;
            return FromColor(Color.HSVToRGB(hue, saturation, 1f));
        }

        /// <summary>
        /// The light and the first start colour are the base colour itself; the second start
        /// colour is a paler shade, and the gradient fades in and out over the particle's life.
        /// </summary>
        internal static PortalColorSet FromColor(Color baseColor)
        {
            Color solid = new Color(baseColor.r, baseColor.g, baseColor.b, 1f);
            Color pale = Color.Lerp(solid, Color.white, 0.35f);

            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(solid, 0f), new GradientColorKey(pale, 0.5f), new GradientColorKey(solid, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });

            return new PortalColorSet
            {
                PointLight = solid,
                Start1 = solid,
                Start2 = pale,
                Gradient = gradient
            };
        }
    }
}
