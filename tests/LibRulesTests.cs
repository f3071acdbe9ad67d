/*
 * Unit checks of the EldaDex.Net.Lib helpers that run without a site: JSON lookup and conversion,
 * input checks, time conversion and cookie encoding. A final paging check of MsSQL needs the
 * installed test database named by the EDX_SQL environment variable. It joins the shared "site"
 * collection, so it does not run alongside the site tests.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using EldaDex.Net.Lib;
using Xunit;

// Rules of EldaDex.Net.Lib that every job rests on.
public class LibRulesTests
{
    [Fact]
    public void GetValueFindsFirstKeyAnywhereAndGivesEmptyWhenMissing()
    {
        // GetValue finds a key at any depth, here inside user.uconfig, and gives an unquoted
        // number such as 12 back as the string "12".
        string rows = "[{\"sid\":\"7\",\"sconfig\":\"{}\",\"user\":{\"uconfig\":{\"mobile_verified\":\"1\"}},\"n\":12}]";
        Assert.Equal("7", JSON.GetValue(rows, "sid"));
        Assert.Equal("1", JSON.GetValue(rows, "mobile_verified"));
        Assert.Equal("12", JSON.GetValue(rows, "n"));
        // A missing key and a null input both give "" rather than null, so callers can compare
        // with "" directly.
        Assert.Equal("", JSON.GetValue(rows, "absent"));
        Assert.Equal("", JSON.GetValue(null, "sid"));
    }

    [Fact]
    public void DeserializeGivesNestedHashtablesAndSerializeKeepsSqlLiteralsSafe()
    {
        // Objects come back as Hashtable and arrays as ArrayList at each level here, which the
        // cast chain down to children[0].id relies on.
        Hashtable menu = (Hashtable)JSON.Deserialize("{\"a\":[{\"id\":\"1\",\"children\":[{\"id\":\"2\"}]}]}");
        Hashtable first = (Hashtable)((ArrayList)menu["a"])[0];
        Assert.Equal("2", ((Hashtable)((ArrayList)first["children"])[0])["id"].ToString());
        // Truncated text throws instead of giving a partial table.
        Assert.ThrowsAny<Exception>(() => JSON.Deserialize("{\"a\":"));
        NameValueCollection form = new NameValueCollection();
        form["name"] = "O'Neil \"x\"";
        string json = JSON.Serialize(form);
        // The serialised text holds no single quote, so it can sit inside a quoted SQL literal,
        // yet Deserialize restores the quote and both double quotes exactly.
        Assert.DoesNotContain("'", json);
        Assert.Equal("O'Neil \"x\"", ((Hashtable)JSON.Deserialize(json))["name"].ToString());
    }

    [Fact]
    public void RemoveElementTakesOneMemberEachCall()
    {
        string departments = "{\"dpname_1\":\"Sales\",\"dpmember_1\":\"1,2\",\"dpmember_2\":\"3\"}";
        int calls = 0;
        // Each call takes out only the first dpmember_ key, so the two keys need two calls. The
        // cap of five stops the loop if a call ever removed nothing, and the dpname_1 key must
        // survive.
        while (departments.IndexOf("dpmember_") > -1 && calls < 5)
        {
            departments = JSON.RemoveElement(departments, "dpmember_");
            calls++;
        }
        Assert.Equal(2, calls);
        Assert.Equal("Sales", JSON.GetValue(departments, "dpname_1"));
    }

    [Fact]
    public void IsNumAcceptsSignedDecimalsOnly()
    {
        // A sign, digits and a decimal point pass. Null, empty, text with spaces or letters, and
        // the exponent form 1e5 all fail.
        Assert.True(Common.IsNum("-100"));
        Assert.True(Common.IsNum("12.50"));
        Assert.False(Common.IsNum(null));
        Assert.False(Common.IsNum(""));
        Assert.False(Common.IsNum("1 or 1=1"));
        Assert.False(Common.IsNum("1e5"));
    }

    [Fact]
    public void ConvertStringNeutralisesQuotesAndNull()
    {
        Assert.Equal("", Common.ConvertString((string)null));
        // Null becomes "", and the encoded form holds neither ' nor <, while UnConvertString
        // brings back the exact input.
        string encoded = Common.ConvertString("a'b\"<c>");
        Assert.DoesNotContain("'", encoded);
        Assert.DoesNotContain("<", encoded);
        Assert.Equal("a'b\"<c>", Common.UnConvertString(encoded));
    }

    [Fact]
    public void CheckCharRejectsPathAndSqlCharacters()
    {
        // A plain name with an underscore passes, while a relative path such as ../x and a sort
        // text with a space and semicolon fail, as do empty and null.
        Assert.True(Common.CheckChar("sid_2"));
        Assert.False(Common.CheckChar(""));
        Assert.False(Common.CheckChar(null));
        Assert.False(Common.CheckChar("../x"));
        Assert.False(Common.CheckChar("sid desc;"));
    }

    [Fact]
    public void TimeConversionsRoundTripAndClampPast2038()
    {
        DateTime t = new DateTime(2026, 12, 13, 10, 30, 15);
        int seconds = Common.convertTime2Int(t);
        Assert.Equal(t, Common.convertInt2Time(seconds));
        // One day later gives exactly 86400 more seconds. A time twenty years on, beyond what the
        // int second count can hold, is clamped to int.MaxValue rather than overflowing.
        Assert.Equal(Common.convertTime2Int(t.AddDays(1)), seconds + 86400);
        Assert.Equal(int.MaxValue, Common.convertTime2Int(DateTime.Now.AddYears(20)));
    }

    [Fact]
    public void EncodeDecodeRoundTripAndWrongKeyGivesEmpty()
    {
        Encryption ec = new Encryption("t");
        // The key is the concatenated text "011salt", so Decode with that same text restores the
        // value. A different key, or text that is not base64, gives "" rather than an exception.
        string cookie = ec.Encode("12.member.0", "01" + "1" + "salt");
        Assert.Equal("12.member.0", ec.Decode(cookie, "011salt"));
        Assert.Equal("", ec.Decode(cookie, "other"));
        Assert.Equal("", ec.Decode("not base64!", "011salt"));
        // MD5 with an empty second argument must match the standard digest of "abc"; ToLower
        // removes any dependence on the hex case.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ec.MD5("abc", "").ToLower());
    }

}

// Paging of MsSQL against the installed test database.
[Collection("site")]
public class MsSQLPagingTests
{
    [Fact]
    public void PagedQueryReturnsTheRequestedPageInOrder()
    {
        MsSQL db = new MsSQL("t");
        db.OpenConnection(Environment.GetEnvironmentVariable("EDX_SQL"));
        try
        {
            System.Collections.Generic.List<int> all = new System.Collections.Generic.List<int>();
            using (SqlDataReader r = db.ExecuteSqlRs("select cid from [sys_config] where ctype=7 order by cid desc"))
            {
                while (r.Read()) { all.Add(r.GetInt32(0)); }
            }
            // The full descending list of ctype 7 rows is the reference order, and it must have at
            // least six rows so that a second page of three is full.
            Assert.True(all.Count > 5);
            // With arguments 3 and 2 the reader must yield exactly all[3] to all[5] and then end.
            // So 3 acts as the page size and 2 as a page number counted from 1, and page 2 skips
            // three rows.
            using (SqlDataReader r = db.ExecuteSqlRs(3, 2, "cid,sname", "sys_config", "ctype=7", "cid", "desc"))
            {
                for (int i = 3; i < 6; i++)
                {
                    Assert.True(r.Read());
                    Assert.Equal(all[i], r.GetInt32(0));
                }
                Assert.False(r.Read());
            }
        }
        finally
        {
            // The connection is closed even when an assertion fails; each reader has already been
            // disposed by its using block.
            db.CloseConnection();
        }
    }
}
