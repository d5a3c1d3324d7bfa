/*
 * Decides whether a flat source direction lies within 60° of the guard's facing, and holds the 0.1
 * damage factor.
 */
using System;

namespace EyesOfHeavenDio {
    static class DioGuardMath {
        internal const float DamageMultiplier = 0.1f;

        internal static bool InFront(float forwardX, float forwardZ, float sourceX, float sourceZ) {
            float magnitudes = (float)Math.Sqrt((forwardX * forwardX + forwardZ * forwardZ) * (sourceX * sourceX + sourceZ * sourceZ));
            // Returns false for zero-length vectors and passes when the cosine is at least 0.5.
            return magnitudes > 0.0001f && (forwardX * sourceX + forwardZ * sourceZ) / magnitudes >= 0.5f;
        }
    }
}
