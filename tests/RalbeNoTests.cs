using System;
using RalbeNo;
using Xunit;

// The registrar stand-in that scripts/test.sh started (stubs/Registrar, agent ralbe / ralbe-pass).
public static class Registrar
{
    public static APIPost NewApi(string sLinkPass = "ralbe-pass")
    {
        APIPost oAPI = new APIPost();
        oAPI.setAgent("ralbe", sLinkPass);
        oAPI.m_sServerUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("REGISTRAR_PORT") ?? "18097") + "/";
        return oAPI;
    }
}

// The registrar client as 005_RalbeNo/example uses it, against the stand-in.
public class RalbeNoApiTests
{
    [Fact]
    public void CheckTellsFreeDomainFromTakenOne()
    {
        APIPost oAPI = Registrar.NewApi();
        oAPI.setDomain("ralbe-free-check.com");
        Assert.True(oAPI.postCheck());
        Assert.Equal("0000", oAPI.getCode());

        // example.com is registered when the stand-in starts.
        oAPI.setDomain("example.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("4901", oAPI.getCode());
        Assert.Equal("example.com", oAPI.getDomain());
    }

    [Fact]
    public void InvalidDomainFailsWith4904BeforeAnythingIsPosted()
    {
        APIPost oAPI = Registrar.NewApi();
        oAPI.setDomain("Bad_Name.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("4904", oAPI.getCode());
        Assert.Null(oAPI.m_oPost.getContent());
    }

    [Fact]
    public void WrongPasswordIsRefusedByTheRegistrar()
    {
        APIPost oAPI = Registrar.NewApi("not-the-password");
        oAPI.setDomain("ralbe-wrong-pass.com");
        Assert.False(oAPI.postCheck());
        Assert.Equal("5002", oAPI.getCode());
        Assert.Contains("checksum", oAPI.getMessage());
        Assert.NotNull(oAPI.m_oPost.getContent());
    }
}

public class RalbeNoFunctionTests
{
    [Fact]
    public void CheckDomainTakesLowercaseNamesWithTwoCharactersBeforeTheDot()
    {
        Assert.True(Function.checkDomain("ab.cn"));
        Assert.True(Function.checkDomain("mail-01.example.com"));
        Assert.False(Function.checkDomain("a.cn"));
        Assert.False(Function.checkDomain("AB.cn"));
        Assert.False(Function.checkDomain("example"));
        Assert.False(Function.checkDomain("bad_name.com"));
    }

    [Fact]
    public void CheckEmailTakesAddressesWithUserAndDomain()
    {
        Assert.True(Function.checkEmail("li.ming@ralbe.example.com"));
        Assert.True(Function.checkEmail("ops-1@[10.0.0.1]"));
        Assert.False(Function.checkEmail("li.ming@"));
        Assert.False(Function.checkEmail("li.ming.example.com"));
        Assert.False(Function.checkEmail("li ming@example.com"));
    }
}

// xAPI.SearchDomain (J29) through the script API page of the site that scripts/test.sh started. It posts to
// http://api.domainhost.example/domain: the test command points that name at 127.0.0.1 (hosts file), where the
// registrar stand-in listens on port 80 as well.
[Collection("site")]
public class XApiDomainCheckTests
{
    [Fact]
    public void ScriptApiPageShowsFreeAndTakenDomain()
    {
        Browser oBrowser = new Browser();
        Assert.Equal("{\"domain\":\"example.com\",\"status\":\"registered\"}", oBrowser.Get("/jsapi.aspx?action=domain&domain=example.com"));
        Assert.Equal("{\"domain\":\"ralbe-page-free.com\",\"status\":\"available\"}", oBrowser.Get("/jsapi.aspx?action=domain&domain=ralbe-page-free.com"));
    }
}
