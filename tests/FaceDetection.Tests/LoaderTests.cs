/*
 * Checks that Loader's grey windows keep the brightness order of the colours in the source image.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace FaceDetection.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void GreyWindowKeepsLumaOrderOfColours()
        {
            using (new WorkFolder())
            {
                // Green (luma 150) around a red square (luma 76): the square must come out darker.
                using (var image = new Bitmap(21, 21))
                {
                    for (int y = 0; y < 21; y++)
                        for (int x = 0; x < 21; x++)
                            image.SetPixel(x, y, x > 6 && x < 14 && y > 6 && y < 14 ? Color.Red : Color.Lime);
                    image.Save("image.png");
                }

                // The first window of this 21x21 image is taken to be 20 pixels wide, with Item3
                // holding its grey values row by row.
                var window = new Loader(false).LoadWindows("image.png").First().Item3;

                // Index 10 * 20 + 10 is (10, 10), inside the red square; 10 * 20 + 3 is (3, 10),
                // in the green border.
                Assert.True(window[10 * 20 + 10] < window[10 * 20 + 3]);
            }
        }
    }
}
