namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew
{
    /// <summary>
    /// A server list entry: the text shown, and the server name used to connect.
    /// </summary>
    public class ServerDisplayItem
    {
        public string Text { get; }
        public string Key { get; }

        public ServerDisplayItem(string text, string key)
        {
            Text = text;
            Key = key;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
