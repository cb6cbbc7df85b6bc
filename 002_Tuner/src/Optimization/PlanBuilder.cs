/*
 * Builds a SystemPlan holding one GroupPlan for each processor group, keyed by group id.
 */
namespace Tuner.Optimization;

internal class PlanBuilder
{
    public static SystemPlan MakePlan(Processors processors)
    {
        var plan = new SystemPlan();
        foreach (var group in processors.ProcessorGroups) plan.AddGroupPlan(group.Id, new GroupPlan(group));

        return plan;
    }
}
