/*
 * Checks the protocol's text form without a server: messages are written and read back, and
 * loosely typed input is either accepted or refused.
 */
using Solreren.Protocol;

namespace Solreren.Tests;

/// The wire as both ends use it: Wire.Write on one side, Wire.Read on the other.
public class WireTests
{
    [Fact]
    public void IdsAndIndexesRoundTripAsPlainNumbers()
    {
        // Seven billion is beyond the int range, so the character id must survive as a long and be
        // written as a bare number rather than a quoted string.
        Msg[] sent = [new Play(7_000_000_000L), new Trade(3, "wheat", -2), new ClassOfferAsk(new CreateCharacter("Ada", "Moss", 1, 0, 2), [0, 2, 1])];
        foreach (var m in sent)
        {
            string text = Wire.Write(m);
            Assert.DoesNotContain("\"7000000000\"", text);
            var back = Wire.Read(text);
            Assert.Equal(m.GetType(), back!.GetType());
            // Writing the read-back message must give the same text again.
            Assert.Equal(text, Wire.Write(back));
        }
        Assert.Contains("\"answers\":[0,2,1]", Wire.Write(sent[2]));
    }

    [Fact]
    public void AnIdMayComeAsDigitsButNotAsAWord()
    {
        Assert.Equal(new Go(12), Wire.Read("""{"t":"go","buildingId":"12"}"""));
        Assert.Equal(new MakeChoice(4, 1), Wire.Read("""{"t":"choose","choiceId":"4","optionId":1}"""));
        Assert.Equal([3, 5], ((ClassOfferAsk)Wire.Read("""{"t":"classes?","who":{"firstName":"A","familyName":"B","race":0,"sex":0,"townId":0},"answers":["3",5]}""")!).Answers);
        // An id that is not a whole number, such as a word or 1.5, makes Read return null.
        Assert.Null(Wire.Read("""{"t":"go","buildingId":"twelve"}"""));
        Assert.Null(Wire.Read("""{"t":"play","characterId":1.5}"""));
        Assert.Null(Wire.Read("""{"t":"classes?","who":{"firstName":"A","familyName":"B","race":0,"sex":0,"townId":0},"answers":["x"]}"""));
    }

    [Fact]
    public void TheTagNeedNotComeFirst()
    {
        Assert.Equal(new Say("hello"), Wire.Read("""{"text":"hello","t":"say"}"""));
    }
}
