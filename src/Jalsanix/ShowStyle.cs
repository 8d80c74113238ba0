/*
 * Screen transition styles by numeric code. The slide styles sit at 40 to 43, apart from the block
 * 0 to 11, and FirstSlide and LastSlide name the ends of that slide block.
 */
namespace Jalsanix
{
    internal enum ShowStyle
    {
        HorizontalShutterOpen = 0,
        VerticalShutterOpen = 1,
        WipeLeft = 2,
        WipeRight = 3,
        WipeUp = 4,
        WipeDown = 5,
        IrisIn = 6,
        IrisOut = 7,
        Dissolve = 8,
        HorizontalShutterClose = 9,
        VerticalShutterClose = 10,
        SlideRight = 40,
        SlideLeft = 41,
        SlideUp = 42,
        SlideDown = 43,
        /// <summary>
        /// Noise is declared after the slides but holds 11, so a range test from FirstSlide to
        /// LastSlide leaves it out.
        /// </summary>
        Noise = 11,
        // The range PicTransitionOperationFrame sends to StepTransitionSCI01, which steps the slides.
        FirstSlide = SlideRight,
        LastSlide = SlideDown,
    }
}
