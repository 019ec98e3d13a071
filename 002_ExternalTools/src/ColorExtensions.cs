using UnityEngine;

public static class ColorExtensions {
    /// <summary>
    /// Return the gradient color
    /// </summary>
    /// <param name="color"></param>
    /// <param name="t">0~1</param>
    /// <param name="colors"></param>
    /// <returns></returns>
    public static Color LerpTo(this Color color, float t, params Color[] colors) {
        // n colours split 0..1 into n equal sections: the first blends from the receiver to
        // colors[0], section i from colors[i-1] to colors[i].
        int numSections = colors.Length;

        float clampedT = Mathf.Clamp(t, 0f, 1f);

        if (numSections > 1) {
            float sectionWeight = 1f / numSections;
            float calT = clampedT / sectionWeight;
            // With 3 colours and t = 0.5: calT = 1.5, index 1, weight 0.5, so halfway between
            // colors[0] and colors[1].
            int currentIndex = Mathf.FloorToInt(calT);
            float currentWeight = calT - currentIndex;

            if (currentIndex == 0)
                return Color.Lerp(color, colors[0], currentWeight);

            // Only t = 1 reaches this; it returns the last colour instead of reading past the
            // array.
            if (currentIndex == numSections)
                return colors[numSections - 1];



            if (currentIndex < 0 || currentIndex > numSections - 1) {
                Debug.LogError("Index : " + currentIndex.ToString() + " from t : " + t.ToString() + "with colors.lenght ! " + numSections.ToString() + "Out of range ! ");
            }

            return Color.Lerp(colors[currentIndex - 1], colors[currentIndex], currentWeight);
        } else if (numSections > 0) {
            // A single colour is one plain lerp from the receiver over the whole range.
            return Color.Lerp(color, colors[0], clampedT);
        }

        // An empty array returns the receiver unchanged.
        return color;
    }
    /// <summary>
    ///         var custom = what if we want to ignore the first index of lerp colors and thus have a perfomance gain?
    ///        Basically we always calculate 1 less iteration than the size of COLOR[]
    /// </summary>
    /// <param name="color"></param>
    /// <param name="t"></param>
    /// <param name="colors"></param>
    /// <returns></returns>
    public static Color LerpToPerformanceIgnoreFirstArrayValue(this Color color, float t, params Color[] colors)
    {
        // colors[0] is never read; the remaining colours form the sections, the first starting
        // from the receiver.
        int numSections = colors.Length- 1;

        float clampedT = Mathf.Clamp(t, 0f, 1f);

        if (numSections > 1)
        {
            float sectionWeight = 1f / numSections;
            float calT = clampedT / sectionWeight;
            // With 4 colours and t = 0.5: 3 sections, calT = 1.5, index 1, so halfway between
            // colors[1] and colors[2].
            int currentIndex = Mathf.FloorToInt(calT);
            float currentWeight = calT - currentIndex;

            if (currentIndex == 0)
                return Color.Lerp(color, colors[1], currentWeight);

            if (currentIndex == numSections)
                return colors[numSections];



            if (currentIndex < 0 || currentIndex > numSections - 1)
            {
                Debug.LogError("Index : " + currentIndex.ToString() + " from t : " + t.ToString() + "with colors.lenght ! " + numSections.ToString() + "Out of range ! ");
            }

            return Color.Lerp(colors[currentIndex], colors[currentIndex+1], currentWeight);
        }
        else if (numSections > 0)
        {
            // Exactly two colours: one lerp from the receiver to colors[1]. One or none return the
            // receiver.
            return Color.Lerp(color, colors[1], clampedT);
        }

        return color;
    }


	/// <summary>
	/// At luminance about 0.179, contrast against white and against black is equal: (L+0.05)/0.05 =
	/// 1.05/(L+0.05).
	/// </summary>
	public static bool IsDark(this Color c, float threshold = 0.179f)
	{
		return RelativeLuminance(c) <= threshold;
	}

	public static Color GetContrastingTextColor(this Color c, float threshold = 0.179f)
	{
		return IsDark(c, threshold) ? Color.white : Color.black;
	}
	public static float RelativeLuminance(this Color c)
	{
		// Color channels hold sRGB-encoded values in either colour space, so they are decoded from
		// sRGB first.
		float r = ToLinear(c.r, false);
		float g = ToLinear(c.g, false);
		float b = ToLinear(c.b, false);
		// The weights sum to 1, so white gives 1 and black 0.
		return 0.2126f * r + 0.7152f * g + 0.0722f * b;
	}

	/// <summary>
	/// Linear segment below 0.04045, power curve above; 0.5 decodes to about 0.214.
	/// </summary>
	private static float ToLinear(float channel, bool alreadyLinear)
	{
		if(alreadyLinear)
			return channel;
		// sRGB decoding
		if (channel <= 0.04045f)
			return channel / 12.92f;
		else
			return Mathf.Pow((channel + 0.055f) / 1.055f, 2.4f);
	}
}
