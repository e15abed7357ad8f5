// Stand-in for the EasyTouch touch library: the events that the game's scripts subscribe to, which
// the host raises for the touches it makes, and the gesture data that they read.
using UnityEngine;

namespace HedgehogTeam.EasyTouch
{
    public class EasyTouch
    {
        public delegate void GestureHandler(Gesture gesture);

        public static GestureHandler On_SimpleTap;
        public static GestureHandler On_TouchStart;
        public static GestureHandler On_SwipeStart;
        public static GestureHandler On_Swipe;
        public static GestureHandler On_SwipeEnd;
    }

    public class Gesture
    {
        /// <summary>
        /// The object whose collider the touch hit, or null.
        /// </summary>
        public GameObject pickedObject;
        public Vector2 position;
        public Vector2 deltaPosition;
        public float deltaTime;
        public float swipeLength;
        public Vector2 swipeVector;

        /// <summary>
        /// The touch's screen position seen through the main orthographic camera, z units in front
        /// of it.
        /// </summary>
        public Vector3 GetTouchToWorldPoint(float z)
        {
            Camera camera = Camera.main;
            float unitsPerPixel = 2f * camera.orthographicSize / Screen.height;
            Vector3 offset = new Vector3((position.x - Screen.width / 2f) * unitsPerPixel, (position.y - Screen.height / 2f) * unitsPerPixel, z);

            return camera.transform.position + offset;
        }

        /// <summary>
        /// The swipe's direction in degrees: 90 straight up, -90 straight down.
        /// </summary>
        public float GetSwipeOrDragAngle()
        {
            return (float)(System.Math.Atan2(swipeVector.y, swipeVector.x) * 180 / System.Math.PI);
        }
    }
}
