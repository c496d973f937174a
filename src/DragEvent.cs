/*
 * Slides the attached UITexture one texture width left or right with a TweenPosition, and reports
 * each move and each click through the assigned callbacks. StartDragMove first moves a texture
 * sitting on the wrong side over to the far side and reports it. It then tweens the texture into
 * view at x 0 or out of view, and OnMoveFinished reports where it ended and unlocks the next move.
 * Start must run first, because every move reads the texture's width.
 */
using UnityEngine;

public class DragEvent : MonoBehaviour 
{
    /// <summary>
    /// Cleared while a tween runs, so StartDragMove ignores calls until OnMoveFinished sets it
    /// again.
    /// </summary>
    private bool DragOver = true;
    public float StorySwitchTime = 0.2f;

    private UITexture texture;
    public MoveCallback moveCallback;
    public ClieckCallback clickCallback;
    /// <summary>
    /// Direction of the last accepted move; OnMoveFinished passes it on to moveCallback.
    /// </summary>
    bool m_bDirection;
	// Use this for initialization
	void Start () 
    {
        texture = GetComponent<UITexture>();
        m_bDirection = false;
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void StartDragMove(bool direction)
    {
		if(!DragOver)
			return;
		DragOver = false;
        m_bDirection = direction;
        // With direction true and a width of 512, a texture at -512 jumps to 512, is reported with
        // true, and then tweens to 0. A texture at 0 tweens out to -512.
        if (m_bDirection)
        {
            if (transform.localPosition.x < 0)
            {
                transform.localPosition = new Vector3(texture.width, 0, 0);
                if (moveCallback != null)
                    moveCallback(texture, true, m_bDirection);
            }

            if (transform.localPosition.x >= texture.width)
            {
                TweenPosition tween = TweenPosition.Begin(gameObject, StorySwitchTime, new Vector3(0, 0, 0));
                tween.method = UITweener.Method.EaseIn;
                // Added as a one-shot handler, so each tween calls OnMoveFinished once.
                EventDelegate.Add(tween.onFinished, OnMoveFinished, true);
            }
            else if (transform.localPosition.x >= 0)
            {
                TweenPosition tween = TweenPosition.Begin(gameObject, StorySwitchTime, new Vector3(-texture.width, 0, 0));
                tween.method = UITweener.Method.EaseIn;
                EventDelegate.Add(tween.onFinished, OnMoveFinished, true);
            }
        }
        else
        {
            // Mirror of the branch above: a texture at 512 jumps to -512 and slides in from the
            // left, and one at 0 slides out to the right.
            if (transform.localPosition.x >= texture.width)
            {
                transform.localPosition = new Vector3(-texture.width, 0, 0);
                if (moveCallback != null)
                    moveCallback(texture, true, m_bDirection);
            }

            if (transform.localPosition.x <= -texture.width )
            {
                TweenPosition tween = TweenPosition.Begin(gameObject, StorySwitchTime, new Vector3(0, 0, 0));
                tween.method = UITweener.Method.EaseIn;
                EventDelegate.Add(tween.onFinished, OnMoveFinished, true);
            }
            else if (transform.localPosition.x >= 0)
            {
                TweenPosition tween = TweenPosition.Begin(gameObject, StorySwitchTime, new Vector3(texture.width, 0, 0));
                tween.method = UITweener.Method.EaseIn;
                EventDelegate.Add(tween.onFinished, OnMoveFinished, true);
            }
        }
    }

    void OnMoveFinished()
    {
        bool bChange = false;
        // A texture that ends left of the origin is parked at the right edge and reported as
        // changed. One that ends at 0 or to the right is reported as unchanged.
        if (transform.localPosition.x < 0)
        {
            transform.localPosition = new Vector3(texture.width, 0, 0);
            bChange = true;
        }
        if (moveCallback != null)
            moveCallback(texture, bChange, m_bDirection);
		DragOver = true;
    }

    void OnClick()
    {
		if(clickCallback != null)
			clickCallback ();
    }
}
