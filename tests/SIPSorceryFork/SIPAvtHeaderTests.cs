using SIPSorcery.SIP;
using Xunit;

namespace Tests.SIPSorceryFork;

public class SIPAvtHeaderTests
{
    [Fact]
    public void CalloutPath_ParsesIgnoringCase_DefaultsToTeams()
    {
        Assert.Equal(SIPCallOutPathEnum.WHATSAPP, SIPAvtCalloutPathHeader.ParseHeader(" WhatsApp ").CalloutPath);
        Assert.Equal(SIPCallOutPathEnum.TEAMS, SIPAvtCalloutPathHeader.ParseHeader("Teams").CalloutPath);
        Assert.Equal(SIPCallOutPathEnum.TEAMS, SIPAvtCalloutPathHeader.ParseHeader(null!).CalloutPath);
        Assert.Equal("whatsapp", new SIPAvtCalloutPathHeader { CalloutPath = SIPCallOutPathEnum.WHATSAPP }.ToString());
        Assert.Equal("teams", new SIPAvtCalloutPathHeader { CalloutPath = (SIPCallOutPathEnum)7 }.ToString());
    }

    [Fact]
    public void Studio_ParsesNumber_InvalidGivesZero()
    {
        Assert.Equal(12, SIPAvtStudioHeader.ParseHeader("12").Studio);
        Assert.Equal(0, SIPAvtStudioHeader.ParseHeader("x").Studio);
        Assert.Equal("12", SIPAvtStudioHeader.ParseHeader("12").ToString());
    }

    [Fact]
    public void StudioLists_SkipInvalidEntries_FormatSorted()
    {
        var list = SIPAvtStudioListHeader.ParseHeader(" 3, 1,x,,2,3");
        Assert.Equal(new[] { 3, 1, 2, 3 }, list.Studios);
        Assert.Equal("1,2,3,3", list.ToString());

        var ndi = SIPAvtNdiExtensionStudiosHeader.ParseHeader("5, 2 ,a,5");
        Assert.Equal(new[] { 5, 2, 5 }, ndi.Studios);
        Assert.Equal("2,5,5", ndi.ToString());
        Assert.Empty(SIPAvtNdiExtensionStudiosHeader.ParseHeader("").Studios);
    }

    [Fact]
    public void Unit_ParsesOrderedKeys_RoundTrips_NoMatchLeavesEmpty()
    {
        var unit = SIPAvtUnitHeader.ParseHeader("HW=Box 1;APPL=app;x;VER=3.14.1");
        Assert.Equal(("Box1", "app;x", "3.14.1"), (unit.HardwareIdentifier, unit.SoftwareIdentifier, unit.SoftwareVersion));
        Assert.Equal("HW=Box1;APPL=app;x;VER=3.14.1", unit.ToString());

        var none = SIPAvtUnitHeader.ParseHeader("APPL=a;HW=b;VER=c");
        Assert.Equal(("", "", ""), (none.HardwareIdentifier, none.SoftwareIdentifier, none.SoftwareVersion));
    }
}
