/*
 * Drives a Unity camera with a hand-built orthographic projection where one world unit spans scale
 * pixels and the origin is the bottom-left corner. Awake and every Update rebuild the matrix from
 * the camera's pixel size, which also refreshes resolution, the view size in world units.
 * RenderToTexture uses that resolution as its default size and read-back origin when capturing
 * chosen layers into a Texture2D.
 */
using System;
using UnityEngine;
using Engine.Utilities;


namespace Engine.Display
{
    /// <summary>
    /// This class projects our ortho camera using our apps width and height
    /// for the size.
    /// </summary>
    public class OrthoCamera : MonoBehaviour
    {
        public Camera mainCamera;
        public float orthoSize = 1;
        public float scale = 1f;
        public Vector2 resolution = new Vector2();

        /// <summary>
        /// Read into by OnPostRender only while readPixelsOnPostRender is set.
        /// </summary>
        private Texture2D readPixelsTarget;
        private bool readPixelsOnPostRender;

        private void Awake()
        {
            mainCamera = GetComponent<Camera>();
            if (mainCamera != null)
            {
                UpdateCameraMatrix();
            }
        }

        private void Update()
        {
            UpdateCameraMatrix();
        }

        /// <summary>
        /// Renders once with the given mask into a temporary RenderTexture at least as large as
        /// resolution, copies width by height pixels into a new texture, then restores target,
        /// active texture and mask. Passing -1 for either size uses resolution for both.
        /// </summary>
        public Texture2D RenderToTexture(int cullingMask, int width = -1, int height = -1)
        {
            if (width == -1 || height == -1)
            {
                width = (int)resolution.x;
                height = (int)resolution.y;
            }
            Texture2D tex = new Texture2D(width, height, TextureFormat.ARGB32, false);

            int currLayer = mainCamera.cullingMask;
            mainCamera.cullingMask = cullingMask;

            RenderTexture image = new RenderTexture(Math.Max((int)resolution.x, width), Math.Max((int)resolution.y, height), 24);
            mainCamera.targetTexture = image;
            mainCamera.Render();
            RenderTexture.active = image;

            readPixelsOnPostRender = false;

            int rectW = width;
            int rectH = height;

            if (Utils.ShouldFlipTextureYCoords)
            {
                tex.ReadPixels(new Rect(0, 0, rectW, rectH), 0, 0);
            }
            else
            {
                // Reads the top rows of the render: resolution.y 600 and height 200 read from y
                // 400.
                tex.ReadPixels(new Rect(0, (int)resolution.y - rectH, rectW, rectH), 0, 0);
            }
            tex.Apply();

            mainCamera.targetTexture = null;
            RenderTexture.active = null;
            UnityEngine.Object.DestroyImmediate(image);

            mainCamera.cullingMask = currLayer;
            return tex;
        }

        public void OnPostRender()
        {
            if (readPixelsOnPostRender)
            {
                readPixelsTarget.ReadPixels(new Rect(0, 0, readPixelsTarget.width, readPixelsTarget.height), 0, 0);
                readPixelsTarget.Apply();
            }
        }

        public void UpdateCameraMatrix()
        {
            UpdateCameraMatrix((float)mainCamera.pixelWidth, (float)mainCamera.pixelHeight);
        }

        public void UpdateCameraMatrix(float pixelWidth, float pixelHeight)
        {
            float cameraX = 0f;
            float cameraY = 0;

            float cameraWidth = pixelWidth;
            float cameraHeight = pixelHeight;

            float cameraZfar = mainCamera.farClipPlane;
            float cameraZnear = mainCamera.nearClipPlane;

            // Half the pixel height, independent of scale; only stored, since the matrix below
            // sets the projection.
            orthoSize = (cameraHeight - cameraY) / 2;
            resolution = new Vector2(cameraWidth / scale, cameraHeight / scale) ;

            bool yTopToBottom = false;
            // On Windows players and editor, yFlipper makes tx 1/width smaller and ty 1/height
            // larger; a pixel spans 2/width in clip space, so this shifts the view half a pixel.
            yTopToBottom = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsWebPlayer || Application.platform == RuntimePlatform.WindowsEditor;

            float yFlipper = yTopToBottom ? 1f : 0f;


            // Left and bottom are 0, so world x from 0 to width/scale maps to -1..1: width 800 and
            // scale 2 give sx 0.005, putting x 400 at 1.
            float sx = 2f / (cameraWidth - cameraX) * scale;
            float sy = 2f / (cameraHeight - cameraY) * scale;
            // Points in front of the camera along -z map near to -1 and far to 1.
            float sz = -2f / (cameraZfar - cameraZnear);
            float tx = -(cameraWidth + cameraX + yFlipper) / (cameraWidth - cameraX);
            float ty = -(cameraY + cameraHeight - yFlipper) / (cameraHeight - cameraY);
            float tz = -(cameraZfar + cameraZnear) / (cameraZfar - cameraZnear);

            var projectionMatrix = new Matrix4x4();
            projectionMatrix[0, 0] = sx;
            projectionMatrix[0, 1] = 0f;
            projectionMatrix[0, 2] = 0f;
            projectionMatrix[0, 3] = tx;

            projectionMatrix[1, 0] = 0f;
            projectionMatrix[1, 1] = sy;
            projectionMatrix[1, 2] = 0f;
            projectionMatrix[1, 3] = ty;

            projectionMatrix[2, 0] = 0f;
            projectionMatrix[2, 1] = 0f;
            projectionMatrix[2, 2] = sz;
            projectionMatrix[2, 3] = tz;

            projectionMatrix[3, 0] = 0f;
            projectionMatrix[3, 1] = 0f;
            projectionMatrix[3, 2] = 0f;
            projectionMatrix[3, 3] = 1f;

            mainCamera.projectionMatrix = projectionMatrix;
        }
    }
}
