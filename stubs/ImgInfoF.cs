// Stand-in for UTCommonDOTNET.ImgInfoF from the maker's common assembly, which can't be had here.
// It holds only the members the library uses: an image's layout and the address of its memory.
using System;

namespace UTCommonDOTNET
{
    public class ImgInfoF
    {
        public int width;
        public int height;
        public int bitPerPixel;
        /// <summary>Bytes a row.</summary>
        public int rowpitch;
        /// <summary>Allocated and freed by the caller.</summary>
        public IntPtr pImgMem;

        /// <summary>
        /// Takes over the other image's layout; the memory is not shared.
        /// </summary>
        public void CopyImgInfo(ImgInfoF other)
        {
            width = other.width;
            height = other.height;
            bitPerPixel = other.bitPerPixel;
            rowpitch = other.rowpitch;
        }

        public IntPtr GetImagePtr()
        {
            return pImgMem;
        }
    }
}
