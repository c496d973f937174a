// Stand-in for the NGUI widgets, which can't be had here: a small working replacement that holds
// only the members the loader's scripts call. It is not NGUI's code.
using System.Collections.Generic;
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text = "";
}

public class UITexture : MonoBehaviour
{
    public int width = 100;
    public int height = 100;
    public Texture mainTexture;

    // Takes the texture's own size.
    public void MakePixelPerfect()
    {
        if (mainTexture != null)
        {
            width = mainTexture.width;
            height = mainTexture.height;
        }
    }
}

public class UIButton : MonoBehaviour
{
}

// Scales its object so that activeHeight pixels of the screen span two world units, the height
// an orthographic camera of size 1 sees.
public class UIRoot : MonoBehaviour
{
    public int maximumHeight = 1536;

    public int activeHeight { get { return System.Math.Min(Screen.height, maximumHeight); } }

    void Awake() { Update(); }

    void Update()
    {
        float scale = 2f / activeHeight;
        transform.localScale = new Vector3(scale, scale, scale);
    }
}

// Runs onClick when its object gets the OnClick message, as a click sends it.
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public VoidDelegate onClick;

    void OnClick()
    {
        if (onClick != null)
        {
            onClick(gameObject);
        }
    }

    public static UIEventListener Get(GameObject go)
    {
        UIEventListener listener = go.GetComponent<UIEventListener>();
        if (listener == null)
        {
            listener = go.AddComponent<UIEventListener>();
        }
        return listener;
    }
}

public class EventDelegate
{
    public delegate void Callback();
    public Callback callback;
    public bool oneShot;

    public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
    {
        EventDelegate del = new EventDelegate { callback = callback, oneShot = oneShot };
        list.Add(del);
        return del;
    }
}

public class UITweener : MonoBehaviour
{
    public enum Method { Linear, EaseIn }
    public Method method = Method.Linear;
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();
    protected float m_startTime;

    protected float Factor()
    {
        float t = duration <= 0f ? 1f : System.Math.Min(1f, (Time.time - m_startTime) / duration);
        return method == Method.EaseIn ? t * t : t;
    }

    // Runs and drops the one-shot handlers once the tween is done.
    protected void Finish()
    {
        enabled = false;
        foreach (EventDelegate del in onFinished.ToArray())
        {
            if (del.oneShot)
            {
                onFinished.Remove(del);
            }
            del.callback();
        }
    }
}

// Moves localPosition from where it was to `to` over the duration, then runs onFinished.
public class TweenPosition : UITweener
{
    public Vector3 from;
    public Vector3 to;

    public static TweenPosition Begin(GameObject go, float duration, Vector3 pos)
    {
        TweenPosition tween = go.GetComponent<TweenPosition>();
        if (tween == null)
        {
            tween = go.AddComponent<TweenPosition>();
        }
        tween.from = go.transform.localPosition;
        tween.to = pos;
        tween.duration = duration;
        tween.m_startTime = Time.time;
        tween.enabled = true;
        return tween;
    }

    void Update()
    {
        float f = Factor();
        transform.localPosition = Vector3.Lerp(from, to, f);
        if (f >= 1f)
        {
            Finish();
        }
    }
}
