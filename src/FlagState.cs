/// <summary>
/// Holds a run flag that SetFade clears and SetActive sets again until Close clears it for good;
/// the downloaders stop reading once State is false.
/// </summary>
public class FlagState
{
    private bool m_state = true;
    public bool State { get { return m_state; } }

    private bool m_isClose;
    public bool IsClose { get { return m_isClose; } }
    public FlagState()
    {
        m_state = true;
        m_isClose = false;
    }

    public void SetActive()
    {
        if (m_isClose)
            return;

        m_state = true;
    }

    public void SetFade()
    {
        m_state = false;
    }

    public void Close()
    {
        m_isClose = true;
        m_state = false;
    }
}
