// Stand-in for Jotunn's RequirementConfig: one item cost, written from the plug-in's calls.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }
    }
}
