// Stand-in for Unity: Camera (perspective projection maths) and Light (keeps what is set).
using System;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public class Camera : Behaviour
    {
        internal float fieldOfView { get; } = 60f;

        public float nearClipPlane { get; } = 0.3f;

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera", else null.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.LiveObjects())
                {
                    if (go.tag != "MainCamera" || !go.activeInHierarchy)
                    {
                        continue;
                    }
                    Camera cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        /// <summary>Viewport position (0..1 across the screen) with z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.width / (float)Screen.height;
            if (Math.Abs(z) < 1E-6f)
            {
                z = z < 0f ? -1E-6f : 1E-6f;
            }
            float x = local.x / (z * tanHalf * aspect);
            float y = local.y / (z * tanHalf);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, local.z);
        }

        /// <summary>Screen pixels (origin bottom-left) with z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
