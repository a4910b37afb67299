using ZendaTix.UI;

namespace ZendaTix
{
    /// <summary>
    /// The base of the jobs that the window starts, built with that window.
    /// </summary>
    public class Cancelable
    {
        protected Cancelable(MainForm parent) { }
    }
}
