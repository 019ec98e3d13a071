/*
 * Plain mutable value holders for a colour in HSV and HSL form. HSVColor exposes its value
 * component under a second name, b, which reads and writes the same field v.
 */
using UnityEngine;

public struct HSVColor
{
    public float h;
    public float s;
    public float v;

    public float b
    {
        get { return v; }
        set { v = value; }
    }

    public HSVColor(float h, float s, float v)
    {
        this.h = h;
        this.s = s;
        this.v = v;
    }
}

public struct HSLColor
{
    public float h;
    public float s;
    public float l;

    public HSLColor(float h, float s, float l)
    {
        this.h = h;
        this.s = s;
        this.l = l;
    }
}
