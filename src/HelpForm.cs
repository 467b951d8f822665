namespace PubgLatencyOptimizer;

internal sealed class HelpForm : Form
{
}
