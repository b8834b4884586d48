/*
 * Checks achievement texts and a job restart through the public Stats, Loc and SideJobs members. A
 * wars-and-army count earns four distinct, translated achievements, and reflection checks that a
 * job stopped between levels starts with no pending level pause.
 */
using System.Linq;
using System.Reflection;
using StreetsOfLS.Core;
using StreetsOfLS.Jobs;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class SlipsTests
    {
        [Fact]
        public void TenWarsAndTenArmyCallsEarnFourAchievementsWithTheirOwnText()
        {
            Stats.Add("warswon", 10);
            Stats.Add("armycalls", 10);
            var ids = Stats.All.Where(a => a.Goal <= 10 && (a.Stat == "warswon" || a.Stat == "armycalls"))
                .Select(a => a.Id).Distinct().ToList();
            // Ten of each stat must earn exactly four achievements with goals of ten or less;
            // Loc.T returning the key itself would show as a text starting with "ach.".
            Assert.Equal(4, ids.Count(Stats.Earned));
            var texts = ids.Select(id => Loc.T("ach." + id + ".d")).ToList();
            Assert.Equal(texts.Count, texts.Distinct().Count());
            Assert.DoesNotContain(texts, t => t.StartsWith("ach."));
        }

        [Fact]
        public void AJobStoppedInThePauseBetweenLevelsStartsWithoutIt()
        {
            foreach (SideJob job in new SideJobs().All.Where(j => j is Vigilante || j is Paramedic || j is Firefighter))
            {
                FieldInfo pause = job.GetType().GetField("nextLevelAt", BindingFlags.NonPublic | BindingFlags.Instance);
                // Sets the pause before the next level far into the future; Start must reset it to
                // 0 so the job does not wait on it.
                pause.SetValue(job, 1e9f);
                job.Start();
                Assert.Equal(0f, (float)pause.GetValue(job));
                job.Stop(null, false);
            }
        }
    }
}
