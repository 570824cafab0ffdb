/*
 * Maps a frame-rate code to frames per second; codes 1 to 8 each give a rate, and any other code
 * falls back to 23.976.
 */
namespace Muxer.TransportStream
{
    public static class TimesMuxer
    {
        public static double GetFps(int frameRate)
        {
            switch (frameRate)
            {
                case 1: return 23.976;
                case 2: return 24.0;
                case 3: return 25.0;
                case 4: return 29.97;
                case 5: return 30.0;
                case 6: return 50.0;
                case 7: return 59.94;
                case 8: return 60.0;
            }
            return 23.976;
        }
    }
}
