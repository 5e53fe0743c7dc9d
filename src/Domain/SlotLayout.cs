namespace CharmCore.Domain
{
    // A text box on a pocket slot's face, in screen coordinates.
    internal readonly struct LabelBox
    {
        internal LabelBox(float centerX, float centerY, float width, float height)
        {
            CenterX = centerX;
            CenterY = centerY;
            Width = width;
            Height = height;
        }

        internal float CenterX { get; }
        internal float CenterY { get; }
        internal float Width { get; }
        internal float Height { get; }
        internal float Top { get { return CenterY + Height / 2f; } }
        internal float Bottom { get { return CenterY - Height / 2f; } }
    }

    /// <summary>
    /// Y grows upward. For a slot from 0 to 100 high and 50 wide, both boxes are 48 wide and 56
    /// high.
    /// </summary>
    internal static class SlotLayout
    {
        // Shares of the slot's width and height.
        private const float WidthShare = 0.96f;
        private const float BoxHeightShare = 0.56f;
        private const float TopMarginShare = 0.03f;
        private const float BottomMarginShare = 0.05f;

        // Glyph height as a share of the slot height.
        internal const float GlyphHeightShare = 0.55f;

        // Splits a slot into an upper box for the seconds and a lower box
        // for the value; an empty slot yields empty boxes.
        internal static void Split(
            float left, float right, float top, float bottom,
            out LabelBox seconds, out LabelBox value)
        {
            var slotHeight = top - bottom;
            var slotWidth = right - left;
            if (slotHeight <= 0f || slotWidth <= 0f)
            {
                seconds = new LabelBox(left, bottom, 0f, 0f);
                value = new LabelBox(left, bottom, 0f, 0f);
                return;
            }
            var centerX = (left + right) / 2f;
            var boxWidth = slotWidth * WidthShare;
            var boxHeight = slotHeight * BoxHeightShare;
            // In that slot the seconds box is centred at 100 − 3 − 28 = 69, spanning 41..97.
            seconds = new LabelBox(
                centerX,
                top - slotHeight * TopMarginShare - boxHeight / 2f,
                boxWidth,
                boxHeight);
            // The value box is centred at 0 + 5 + 28 = 33, spanning 5..61. It overlaps the seconds
            // box.
            value = new LabelBox(
                centerX,
                bottom + slotHeight * BottomMarginShare + boxHeight / 2f,
                boxWidth,
                boxHeight);
        }
    }
}
