namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// What a child window hands back to the callback that opened it.
    /// </summary>
    public class ChildWindowResult
    {
        public bool? Result { get; set; }

        public object Payload { get; set; }
    }
}
