/*
 * Holds the padding and spacing that BoxSizingTransform uses: editable values stored in an asset,
 * with constants as the defaults when no asset is assigned.
 */
using UnityEngine;

namespace ExternalTools.Common.UI.BoxSizing
{
    public class BoxSizingParameters : ScriptableObject
    {
        [HeaderAttribute("BoxSizingParametersSettings")]
        public int HorizontalPaddingSetting = -8;
        public int spacingSetting = 16;
        public int HalfSpacingSetting => spacingSetting / 2;

        public const int horizontalPadding = -8;
        public const int spacing = 16;
        public const int halfSpacing = 8;

    }
}
