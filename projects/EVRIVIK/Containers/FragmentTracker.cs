namespace EVRIVIK.Containers
{
  /// <summary>
  /// Keeps the fragment numbers seen so far as a doubly linked list of ranges, sorted ascending,
  /// with no overlap and at least one missing number between neighbours. m_Fst holds the lowest
  /// range and m_Last the highest.
  /// </summary>
  public class FragmentTracker
  {
    /// <summary>
    /// Represents a run of consecutive fragments
    /// </summary>
    private class FragmentBlock
    {
      /// <summary>
      /// Previous fragment
      /// </summary>
      internal FragmentBlock Previous = null;
      /// <summary>
      /// Next fragment
      /// </summary>
      internal FragmentBlock Next = null;
      /// <summary>
      /// Gets the first fragment No
      /// </summary> 
      internal uint StartFragment = 0;
      /// <summary>
      /// Gets the last fragment No
      /// </summary> 
      internal uint EndFragment = 0;
    }

    /// <summary>
    /// Gets an instance of the class FragmentBlock for the linked list
    /// </summary>
    FragmentBlock m_Fst = null;

    /// <summary>
    /// Gets an instance of the class FragmentBlock for the linked list
    /// </summary>
    FragmentBlock m_Last = null;
    /// <summary>
    /// If the Fragment Pool is empty
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        return (m_Fst == null);
      }
    }


    /// <summary>
    /// Gets the first fragment No
    /// </summary>
    public uint FirstFragment
    {
      get
      {
        // When empty, -1 cast to uint gives uint.MaxValue (4294967295). A stored number above
        // int.MaxValue round-trips through the int cast unchanged.
        return (uint)(m_Fst != null ? (int)m_Fst.StartFragment : -1);
      }
    }

    /// <summary>
    /// Gets the last fragment No
    /// </summary>
    public uint LastFragment
    { 
      get
      {
        return (uint)(m_Last != null ? (int)m_Last.EndFragment : -1);
      }
    }

    /// <summary>
    /// Gets true if all the fragments are in order without block+
    /// </summary>
    public bool IsContinous
    {
      get
      {
        if (m_Fst == null)
          return false;

        // A single block means every number from FirstFragment to LastFragment has arrived. An
        // empty tracker reports false.
        return (m_Fst.Previous == null && m_Fst.Next == null);
      }
    }

    public int GetBlocksCount()
    {
      if (IsEmpty)
        return 0;

      int iCount = 0;

      for (FragmentBlock cur = m_Fst; cur != null; cur = cur.Next)
      {
        iCount++;
      }

      return iCount;
    }

    /// <summary>
    /// Puts a fragment in the not-depleted fragment pool
    /// </summary>
    /// <param name="fragmentNo"></param>
    public void PostFragment(uint fragmentNo)
    {
      /// Extract the fragment number and store it in the 
      /// class-level properties, so that we can access it froim everywhere 
      /// and use "ref" for functions that modify the overall state 
      PostFragmentState s;
      // The helpers read the fragment number from s, which is passed by ref, rather than from
      // their own parameter.
      s.fragmentNo = fragmentNo;
      s.ck = this;

      // If collection is empty, just initialize it.
      if (m_Fst == null)
      {
        m_Fst = new FragmentBlock();
        m_Last = m_Fst;
        m_Fst.StartFragment = s.fragmentNo;
        m_Fst.EndFragment = s.fragmentNo;
        return;
      }

      // Below the first block. A gap wider than one gets a new head block, otherwise the head is
      // extended. With head 5-9, posting 4 gives 4-9 and posting 2 adds block 2-2. No merge is
      // needed because nothing precedes the head.
      if (s.fragmentNo < m_Fst.StartFragment)
      {
        if (m_Fst.StartFragment - s.fragmentNo > 1)
        {
          // The fragment resides outside the available fragment & not adjacent to absolute fst
          InsertBlockBetween(s.fragmentNo, null, m_Fst, ref s);
        }
        else
        {
          m_Fst.StartFragment = s.fragmentNo;
        }
      }
      else if (s.fragmentNo > (m_Last.EndFragment))
      {
        // Mirror of the head case: either a new tail block or the tail is extended. Nothing
        // follows the tail, so no merge is needed.
        if (s.fragmentNo - m_Last.EndFragment > 1)
        {
          // The fragment resides outside the available fragment & not adjacent to absolute Last
          InsertBlockBetween(s.fragmentNo, m_Last, null, ref s);
        }
        else
        {
          m_Last.EndFragment = s.fragmentNo;
        }
      }
      else
      {
        // The fragment is WITHIN a boundary
        // Let's find the block that must own this fragment
        FragmentBlock fstBlock;

        // Stops at the first block whose EndFragment is at least fragmentNo. This always ends,
        // because fragmentNo is not above m_Last.EndFragment.
        for (fstBlock = m_Fst; s.fragmentNo > fstBlock.EndFragment ; fstBlock = fstBlock.Next);

        // The fragment is already held by this block
        if (s.fragmentNo >= fstBlock.StartFragment)
          return;

        // blockBefore is never null here: if fstBlock were m_Fst, the number would already be
        // inside it and the method would have returned.
        FragmentBlock blockBefore = fstBlock.Previous;
        FragmentBlock blockAfter = fstBlock;

        // fragmentNo lies strictly between blockBefore.EndFragment and blockAfter.StartFragment,
        // so neither subtraction underflows. With blocks 1-3 and 5-8, posting 4 extends 1-3 to
        // 1-4, and the join then yields 1-8.
        if (s.fragmentNo - blockBefore.EndFragment == 1)
        {
          // belongs to the end of previous block. Fix it.
          blockBefore.EndFragment = s.fragmentNo;
          /// and, after fixing the block, see if we have consequent non-spanned blocks
          JoinWithLeftBlock(blockAfter, blockBefore, ref s);
        }
        else if (blockAfter.StartFragment - s.fragmentNo == 1)
        {
          // belongs to the start of next block. Fix it.
          fstBlock.StartFragment = s.fragmentNo;
          /// and, after fixing the block, see if we have consequent non-spanned blocks
          JoinWithRightBlock(blockBefore, blockAfter, ref s);
        }
        else
        {
          // neither the left nor the right block can accept this rule
          InsertBlockBetween(s.fragmentNo, blockBefore, blockAfter, ref s);
        }
      }
    }


    /// <summary>
    /// Insert this block in the middle
    /// </summary>
    /// <param name="fragment"></param>
    /// <param name="blockBefore"></param>
    /// <param name="blockAfter"></param>
    private void InsertBlockBetween(uint fragment, FragmentBlock blockBefore, FragmentBlock blockAfter, ref PostFragmentState s)
    {
      // This will fit between the blocks
      FragmentBlock blockNew = new FragmentBlock();
      // New single-number block placed between the given neighbours. A null neighbour means the
      // block becomes the new head or tail.
      blockNew.StartFragment = s.fragmentNo;
      blockNew.EndFragment = s.fragmentNo;
      blockNew.Previous = blockBefore;
      blockNew.Next = blockAfter;

      // Fix beginning 
      if (blockBefore != null) blockBefore.Next = blockNew; else m_Fst = blockNew;
      // Fix end;
      if (blockAfter != null) blockAfter.Previous = blockNew; else m_Last = blockNew;
    }


    /// <summary>
    /// We check the block to see if it can be merged with the left one
    /// </summary>
    /// <param name="blockToTest">The block being tested (and which is the right one)</param>
    /// <param name="blockLeft">The left block</param>
    private FragmentBlock JoinWithLeftBlock(FragmentBlock blockToTest, FragmentBlock blockLeft, ref PostFragmentState s)
    {
      // Merges only when the ranges touch. The left block absorbs the right one, and the right one
      // is unlinked.
      if (blockToTest.StartFragment - blockLeft.EndFragment == 1)
      {
        // We can merge, so let's do it
        blockLeft.Next = blockToTest.Next;
        blockLeft.EndFragment = blockToTest.EndFragment;

        // Let's fix the overall dictionary
        if (blockLeft.Next == null) m_Last = blockLeft; else blockLeft.Next.Previous = blockLeft;

        return blockLeft;
      }

      // Otherwise, we return the input block as-is
      return blockToTest;
    }


    /// <summary>
    /// We check the block to see if it can be merged with the right one
    /// </summary>
    /// <param name="blockToTest">The block being tested (and which is the left one)</param>
    /// <param name="blockRight">The right block</param>
    private FragmentBlock JoinWithRightBlock(FragmentBlock blockToTest, FragmentBlock blockRight, ref PostFragmentState s)
    {
      // Merges only when the ranges touch. The right block absorbs the left one, and the left one
      // is unlinked, possibly making the right block the new head.
      if (blockRight.StartFragment - blockToTest.EndFragment == 1)
      {
        // We can merge, so let's do it
        blockRight.Previous = blockToTest.Previous;
        blockRight.StartFragment = blockToTest.StartFragment;

        // Let's fix the overall dictionary
        if (blockRight.Previous == null) m_Fst = blockRight; else blockRight.Previous.Next = blockRight;

        return blockRight;
      }

      // Otherwise, we return the input block as-is
      return blockToTest;
    }

    /// <summary>
    /// C# outvar structure for the "variables" of the PostFragment operation
    /// </summary>
    private struct PostFragmentState
    {
      public uint fragmentNo;
      public FragmentTracker ck;
    };

  }
}
