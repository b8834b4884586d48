/*
 * Checks the model catalog's lookups. Search matches free text against ped and vehicle entries in
 * both English and Russian. The hash of each derived model name must match the game's enum. Labels
 * change with the chosen language.
 */
using System.Linq;
using GTA;
using StreetsOfLS.Core;
using StreetsOfLS.Gangs;
using Xunit;

namespace StreetsOfLS.Tests
{
    public class ModelCatalogTests
    {
        [Fact]
        public void SearchFindsPedsAndVehiclesInEnglishAndRussian()
        {
            // The second argument picks the vehicle list when true and the ped list when false.
            Assert.Contains(ModelCatalog.Search("firefighter", false), e => e.Model == "s_m_y_fireman_01");
            Assert.Contains(ModelCatalog.Search("полицейский", false), e => e.Model == "s_m_y_cop_01");
            Assert.Contains(ModelCatalog.Search("sedan", true), e => e.Model == "asea");
            Assert.Contains(ModelCatalog.Search("седан", true), e => e.Model == "asea");
            // Not every game model is listed: this one is absent from Vehicles.
            Assert.DoesNotContain(ModelCatalog.Vehicles, e => e.Model == "dinghy");
        }

        [Fact]
        public void DerivedModelNamesHashBack()
        {
            // Single also proves that no two catalog names hash to the same enum value.
            Assert.Equal("a_f_y_hipster_02", ModelCatalog.Peds.Single(e => ModelCatalog.HashOf(e.Model) == (uint)PedHash.Hipster02AFY).Model);
            Assert.Equal("ig_lamardavis", ModelCatalog.Peds.Single(e => ModelCatalog.HashOf(e.Model) == (uint)PedHash.Lamardavis).Model);
            Assert.DoesNotContain(ModelCatalog.Peds, e => ModelCatalog.HashOf(e.Model) == (uint)PedHash.Boar);
        }

        [Fact]
        public void LabelsFollowTheLanguage()
        {
            try
            {
                Loc.Choice = "en"; Loc.Refresh();
                Assert.Equal("Hipster 02 (F)", ModelCatalog.PedLabel("a_f_y_hipster_02"));
                Loc.Choice = "ru"; Loc.Refresh();
                Assert.Equal("Хипстер 02 (ж)", ModelCatalog.PedLabel("a_f_y_hipster_02"));
            }
            finally { Loc.Choice = "auto"; Loc.Refresh(); }
        }
    }
}
