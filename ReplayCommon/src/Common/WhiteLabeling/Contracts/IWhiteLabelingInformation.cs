namespace Replay.Common.WhiteLabeling.Contracts
{
    /// <summary>
    /// The names under which the product shows itself, as texts put them in.
    /// </summary>
    public interface IWhiteLabelingInformation
    {
        string ProductName { get; }

        string ShortProductName { get; }

        string CompanyName { get; }

        string ShortCompanyName { get; }

        string CoreProductName { get; }

        string AgentProductName { get; }

        string AgentProductNamePlural { get; }
    }
}
