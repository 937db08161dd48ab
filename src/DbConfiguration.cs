/*
 * One Name/Value setting row, as built by Workflow.LoadDbConfiguration.
 */
namespace SoldeVex.ERP.Data.Contract.Core.Workflow
{
    public class DbConfiguration
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
