/*
 * Plain trader data, whose Name gives NameRu when Loc.IsRussian and NameEn otherwise.
 */
using StreetsOfLS.Core;

namespace StreetsOfLS.Items
{
    public class TraderDef { public string Id, NameEn, NameRu, Model, CreditLine, Coat; public int Tier; public string Name { get { return Loc.IsRussian ? NameRu : NameEn; } } }
}
