namespace PubgLatencyOptimizer;

internal sealed class KillListForm : Form
{
    public KillListForm(AppSettings settings)
    {
    }
}
