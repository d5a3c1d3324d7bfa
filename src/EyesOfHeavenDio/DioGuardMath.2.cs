using System;

namespace EyesOfHeavenDio
{
    // Pure geometric and damage terms used by the Stand Block gameplay path.
    internal static class DioGuardMath
    {
        internal const float DamageMultiplier = .1f;
        /// <summary>
        /// True when the source lies within 60 degrees of forward on the horizontal plane (cosine
        /// at least 0.5). A zero-length vector on either side counts as not in front.
        /// </summary>
        internal static bool InFront(float forwardX, float forwardZ, float sourceX, float sourceZ)
        {
            var denominator = (float)Math.Sqrt((forwardX * forwardX + forwardZ * forwardZ) * (sourceX * sourceX + sourceZ * sourceZ));
            return denominator > .0001f && (forwardX * sourceX + forwardZ * sourceZ) / denominator >= .5f;
        }
    }
}
