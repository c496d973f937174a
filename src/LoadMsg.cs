/*
 * A singleton modal message box. Callers set its text with setFrameText and its buttons with a
 * setCallBack overload, then call Open, which fills the labels and lays out one or two buttons. A
 * click passes that button's stored parameter to its callback, then Close hides the panel and
 * clears every callback, parameter and the button count. Init must run first to hook the NGUI
 * click listeners.
 */
using UnityEngine;

public class LoadMsg : MonoBehaviour 
{
    /// <summary>
    /// Assigned in Awake, so Instance returns the most recently awakened LoadMsg.
    /// </summary>
    static LoadMsg instance = null;

    public GameObject msgController;

    public UILabel okLabel;
    public UILabel cancelLabel;
    public UILabel detailLable;

    public UIButton okButton;
    public UIButton cancelButton;

    string frameText;
    string okText;
    string cancelText;
    object ok;
    object cancel;
    /// <summary>
    /// Passed to the cancel callback; rightParm goes to the OK callback.
    /// </summary>
    object leftParm;
    object rightParm;
    /// <summary>
    /// 2 after the four-argument setCallBack, 1 after the two-argument one, 0 after Close; Open
    /// changes the button layout only for 1 or 2.
    /// </summary>
    int buttonCount;

	UpdateAssetsCallback okButtonCallback;
    UpdateAssetsCallback cancelButtonCallback;

    public bool IsOpen { get { return msgController.activeInHierarchy; } }

    public static LoadMsg Instance { get { return instance; } }

    void Awake()
    {
        instance = this;
    }

    public void Init()
    {
        UIEventListener.Get(okButton.gameObject).onClick = this.OnClickButtonOk;
        UIEventListener.Get(cancelButton.gameObject).onClick = this.OnClickButtonCancel;
    }

    void Update()
    {
    }

    public void Close()
    {
        msgController.SetActive(false);
        leftParm = null;
        rightParm = null;
        okButtonCallback = null;
        cancelButtonCallback = null;
        ok = null;
        cancel = null;
        buttonCount = 0;
    }

    public void Open()
    {
        msgController.SetActive(true);

        if (detailLable != null) detailLable.text = frameText;
        if (okButton != null) okLabel.text = okText;
        if (cancelButton != null) cancelLabel.text = cancelText;
            

        // With two buttons, OK sits at x = 127 and cancel at x = -127; with one, OK is centred at
        // x = 0 and cancel is hidden.
        if (buttonCount == 2)
        {
            if (okButton != null)
            {
                okButton.gameObject.SetActive(true);
                okButton.transform.localPosition = new Vector3(127, -86.88f, 0);
            }


            if (cancelButton != null)
            {
                cancelButton.gameObject.SetActive(true);
                cancelButton.transform.localPosition = new Vector3(-127, -86.88f, 0);
            }
        }

        if (buttonCount == 1)
        {
            if (okButton != null)
            {
                okButton.gameObject.SetActive(true);
                okButton.transform.localPosition = new Vector3(0, -86.88f, 0);
            }


            if (cancelButton != null)
            {
                cancelButton.gameObject.SetActive(false);
            }
        }
    }

    void OnClickButtonOk(GameObject source)
    {
        // The callback runs before Close, while the stored parameters are still set.
        if (okButtonCallback != null)
            okButtonCallback(rightParm);

        okButtonCallback = null;
        Close();
    }

    void OnClickButtonCancel(GameObject source)
    {
        if (cancelButtonCallback != null)
            cancelButtonCallback(leftParm);

        cancelButtonCallback = null;
        Close();
    }

    public void setFrameText(string mFrameText, string mCancelText, string mOkText)
    {
        this.frameText = mFrameText;
        this.okText = mOkText;
        this.cancelText = mCancelText;
    }

    /// <summary>
    /// The cancel callback and its parameter come first, the OK pair second.
    /// </summary>
    public void setCallBack(UpdateAssetsCallback cancelCallback, object left, UpdateAssetsCallback okCallback, object right)
    {
        this.okButtonCallback = okCallback;
        this.leftParm = left;

        this.cancelButtonCallback = cancelCallback;
        this.rightParm = right;

        buttonCount = 2;
    }

    /// <summary>
    /// Leaves the cancel callback and leftParm untouched; Open hides the cancel button when the
    /// count is 1.
    /// </summary>
    public void setCallBack(UpdateAssetsCallback okCallBack, object obj)
    {
        buttonCount = 1;

        this.okButtonCallback = okCallBack;
        this.rightParm = obj;
    }
    
    /// <summary>
    /// cancelText keeps whatever the three-argument overload set last.
    /// </summary>
    public void setFrameText(string mFrameText, string mOkText)
    {
        this.frameText = mFrameText;
        this.okText = mOkText;
    }
}
