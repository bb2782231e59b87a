/*
 * Tests the module's wide strings through their raw data header: the capacity is at +8 and the
 * reference count at +12. The tests cover buffer growth, copy-on-write when a shared buffer is
 * written, copying of a locked buffer, and loading text from the string table by id.
 */
using ATL;
using Xunit;

public unsafe class StringTests
{
    static string Text(CStringW* s) => new string((char*)Module.GetString((CSimpleStringW*)s));

    /// <summary>
    /// The capacity is the nChars that AllocateStringData stores at +8.
    /// </summary>
    static int Capacity(CStringW* s) => *(int*)((byte*)Module.GetStringData((CSimpleStringW*)s) + 8);

    [Fact]
    public void GrowthIsGeometricUpTo1024ThenLinear()
    {
        CStringW s;
        Module.ConstructString(&s, (ushort*)null);
        // Growing from the nil string gives exactly the 600 characters asked for.
        Module.GetBuffer((CSimpleStringW*)&s, 600);
        Assert.Equal(600, Capacity(&s));
        // One character more than the capacity doubles it: 600 becomes 1200.
        Module.GetBuffer((CSimpleStringW*)&s, 601);
        Assert.Equal(1200, Capacity(&s));
        // A request beyond the growth step is taken as it is.
        Module.GetBuffer((CSimpleStringW*)&s, 2000);
        // The step is capped at 1024, so 1200 + 1024 = 2224, which covers the 2000 asked for.
        Assert.Equal(2224, Capacity(&s));
        Module.GetBuffer((CSimpleStringW*)&s, 9000);
        Assert.Equal(9000, Capacity(&s));

        CStringW t;
        Module.ConstructString(&t, (ushort*)null);
        Module.GetBuffer((CSimpleStringW*)&t, 2000);
        Module.GetBuffer((CSimpleStringW*)&t, 2001);
        // A fresh string first gets exactly 2000. The request for 2001 then grows it by the capped
        // step, to 2000 + 1024 = 3024.
        Assert.Equal(3024, Capacity(&t));
    }

    [Fact]
    public void WritingToASharedBufferForksItAndTheOtherHolderKeepsItsText()
    {
        CStringW a, b;
        fixed (char* abc = "abc")
            Module.ConstructString(&a, (ushort*)abc);
        // Built from a, b shares a's buffer, so the count at +12 shows more than one holder.
        Module.ConstructString(&b, &a);
        Assert.True(Module.IsStringDataShared(Module.GetStringData((CSimpleStringW*)&a)));

        // Appending to b forks a private copy for b, and a keeps the old buffer as its only
        // holder.
        Module.AppendChar((CSimpleStringW*)&b, 'd');
        Assert.Equal("abc", Text(&a));
        Assert.Equal("abcd", Text(&b));
        Assert.False(Module.IsStringDataShared(Module.GetStringData((CSimpleStringW*)&a)));

        // Appending a string's own text finds it again after the buffer moves.
        Module.AddAssign(&b, Module.GetString((CSimpleStringW*)&b));
        Assert.Equal("abcdabcd", Text(&b));
    }

    [Fact]
    public void ALockedBufferIsCopiedNotShared()
    {
        CStringW a, b;
        fixed (char* abc = "abc")
            Module.ConstructString(&a, (ushort*)abc);
        *(int*)((byte*)Module.GetStringData((CSimpleStringW*)&a) + 12) = -1;
        Module.ConstructString(&b, &a);
        Assert.NotEqual((long)Module.GetString((CSimpleStringW*)&a), (long)Module.GetString((CSimpleStringW*)&b));
        Assert.Equal("abc", Text(&b));
    }

    [Fact]
    public void StringResourcesLoadByIdAndAMissingIdLeavesTheStringAsItWas()
    {
        CStringW s;
        // A small id cast to a pointer makes ConstructString load that string resource instead of
        // copying text.
        Module.ConstructString(&s, (ushort*)104);
        Assert.Equal("The print server cannot be reached at this address and port.", Text(&s));

        // Ids 103 and 4000 have no string, so LoadString returns 0 and leaves the text as it was.
        Assert.Equal(0, Module.LoadString(&s, 103));
        Assert.Equal(0, Module.LoadString(&s, 4000));
        Assert.Equal("The print server cannot be reached at this address and port.", Text(&s));

        Assert.Equal(1, Module.LoadString(&s, 106));
        Assert.Equal("The print server does not support this request.", Text(&s));
    }
}
