/*
 * A plain pair of float bounds, min and max, set together by the constructor.
 */
using JetBrains.Annotations;

namespace CreatureManager;

[PublicAPI]
public struct Range
{
    public float min;
    public float max;

    public Range(float min, float max)
    {
        this.min = min;
        this.max = max;
    }
}
