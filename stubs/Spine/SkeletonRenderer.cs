// Stand-in for the Spine runtime (not served as a package), written from the game's calls.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
    /// <summary>
    /// Draws nothing: the boss images are blank, and the game reads bone positions from the
    /// skeleton, not from the picture.
    /// </summary>
    public class SkeletonRenderer
    {
        public SkeletonRenderer(GraphicsDevice device)
        {
        }

        public void Begin(ref Matrix transform)
        {
        }

        public void Draw(Skeleton skeleton)
        {
        }

        public void End()
        {
        }
    }
}
