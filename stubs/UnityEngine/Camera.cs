// Stand-in for UnityEngine.Camera (draws the scene). Holds its projection, clip planes, culling
// mask and target texture; Render draws nothing. Its pixel size is the target texture's, else
// the host's Screen size.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        public int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        /// <summary>Renders the camera now: nothing is drawn in this stand-in.</summary>
        public void Render()
        {
        }
    }
}
