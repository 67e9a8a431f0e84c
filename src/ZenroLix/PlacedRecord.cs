/*
 * Mutable data holder for one placed object: id, position and rotation arrays, channel, text and
 * extra numbers, active by default.
 */
using UnityEngine;

namespace ZenroLix;

internal sealed class PlacedRecord
{
    public bool Active { get; set; } = true;
    public string Id { get; set; }
    public float[] Pos { get; set; }
    public float[] Rot { get; set; }
    public int Channel { get; set; }
    public string Text { get; set; }
    public float[] Extra { get; set; }
}
