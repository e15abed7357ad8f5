/*
 * Lets the player drag the map vertically with EasyTouch swipes and then ease it to a stop.
 * SwipeStart stops any running glide and records the grab offset and start time. Swipe moves the
 * map under the finger and allows up to 2 units of overshoot past either bound. SwipeEnd eases the
 * map back inside the range when it is out of bounds, or glides it further after a fast swipe. The
 * Scroll coroutine clamps its target to the range, and isScrolling tells SwipeStart when a glide
 * must be stopped.
 */
using HedgehogTeam.EasyTouch;
using System.Collections;
using UnityEngine;

public class MapScrollManager : MonoBehaviour
{
    /// <summary>
    /// Gap between the touch point and the map's y at swipe start, so the grabbed spot stays under
    /// the finger.
    /// </summary>
    private float deltaYPosition;
    private bool isScrolling;
    private float swipeStartTime;
    /// <summary>
    /// Allowed map y range is -35 to -1.8; the upper bound is the larger value.
    /// </summary>
    private float yUpperBound = -1.8f;
    private float yLowerBound = -35f;

    void OnEnable()
    {
        EasyTouch.On_SwipeStart += On_SwipeStart;
        EasyTouch.On_Swipe += On_Swipe;
        EasyTouch.On_SwipeEnd += On_SwipeEnd;
    }

    void OnDisable()
    {
        UnsubscribeEvent();
    }

    void OnDestroy()
    {
        UnsubscribeEvent();
    }

    void UnsubscribeEvent()
    {
        EasyTouch.On_SwipeStart -= On_SwipeStart;
        EasyTouch.On_Swipe -= On_Swipe;
        EasyTouch.On_SwipeEnd -= On_SwipeEnd;
    }

    private void On_SwipeStart(Gesture gesture)
    {
        if (isScrolling)
        {
            // Stops the running glide so it does not fight the new drag.
            StopAllCoroutines();
        }

        Vector3 touchWorldspace = gesture.GetTouchToWorldPoint(5f);
        deltaYPosition = touchWorldspace.y - transform.position.y;

        swipeStartTime = Time.time;
    }

    private void On_Swipe(Gesture gesture)
    {
        Vector3 touchWorldspace = gesture.GetTouchToWorldPoint(5f);
        Vector3 newPos = new Vector3(transform.position.x, 
                                     touchWorldspace.y - deltaYPosition,
                                     transform.position.z);

        // While dragging, y is held within -37 to 0.2, two units beyond each bound.
        if (newPos.y < yLowerBound - 2f)
        {
            transform.position = new Vector3(transform.position.x, yLowerBound - 2f, transform.position.z);
        }
        else if (newPos.y > yUpperBound + 2f)
        {
            transform.position = new Vector3(transform.position.x, yUpperBound + 2f, transform.position.z);
        }
        else
        {
            transform.position = newPos;   
        }        
    }

    private void On_SwipeEnd(Gesture gesture)
    {
        float angle = gesture.GetSwipeOrDragAngle();
        float swipeSpeed = gesture.deltaPosition.magnitude / gesture.deltaTime;
        float swipeTime = Time.time - swipeStartTime;

        Vector3 endPos;

        // An overshooting release eases back to the nearest bound, using a fixed 0.1 s instead of
        // the swipe's duration.
        if (transform.position.y < yLowerBound)
        {
            endPos = new Vector3(transform.position.x, yLowerBound, transform.position.z);
            swipeTime = 0.1f;
            StartCoroutine(Scroll(swipeTime, endPos));
        }
        else if (transform.position.y > yUpperBound)
        {
            endPos = new Vector3(transform.position.x, yUpperBound, transform.position.z);
            swipeTime = 0.1f;
            StartCoroutine(Scroll(swipeTime, endPos));
        }
        else if (swipeSpeed > 0.2 && angle > 0)
        {            
            // Glide distance is swipeLength / (swipeTime * 500); for example, a 300-unit swipe
            // over 0.5 s moves 1.2 units up, over the same 0.5 s.
            endPos = transform.position + Vector3.up * gesture.swipeLength / (swipeTime * 500);
            StartCoroutine(Scroll(swipeTime, endPos));
        }
        else if (swipeSpeed > 0.2 && angle < 0)
        {
            endPos = transform.position - Vector3.up * gesture.swipeLength / (swipeTime * 500);
            StartCoroutine(Scroll(swipeTime, endPos));
        }
    }

    IEnumerator Scroll(float swipeTime, Vector3 endPos)
    {
        isScrolling = true;

        // stop scrolling at the scroll range
        if (endPos.y > yUpperBound)
        {
            endPos = new Vector3(endPos.x, yUpperBound, endPos.z);
        }
        else if (endPos.y < yLowerBound)
        {
            endPos = new Vector3(endPos.x, yLowerBound, endPos.z);
        }
       
        // The loop ends once the map is within 0.01 of the target.
        while (Mathf.Abs(transform.position.y - endPos.y) > 0.01f)
        {
            // Each frame covers deltaTime / swipeTime of the remaining gap, giving an ease-out;
            // with 0.1 s and 16 ms frames, that is about 16% per frame.
            transform.position = Vector3.Lerp(transform.position, endPos, Time.deltaTime / swipeTime);
            yield return null;
        }

        isScrolling = false;
    }
}
