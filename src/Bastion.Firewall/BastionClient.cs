namespace Bastion.Firewall;

// SKELETON — filled in by issue 5.
public sealed class BastionClient : IDisposable
{
    public BastionStatus GetStatus() => throw new NotImplementedException();
    public BastionConfig GetConfig() => throw new NotImplementedException();
    public BastionListCounts GetListCounts() => throw new NotImplementedException();
    public BastionPorts GetPorts() => throw new NotImplementedException();
    public void Dispose() { }
}
