/*
 * Selects a subset of an indexed collection by one rule and returns the chosen items, or, through
 * the Ex methods, the items paired with their source positions. An instance is set up either by an
 * Init method or by Parse, which turns short text such as "10-200-2", "7*20", "FN-5" or "O" into
 * the matching Init call. Each Init call overwrites the rule type, so the last one wins. The
 * Execute and ExecuteEx overloads turn a DataTable, DataView, IListSource or enumerable into an
 * IList<T>, and _ExecuteImpl then computes the selection. Reversal is a separate flag, applied
 * after the items are selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EVRIVIK.Common;

namespace EVRIVIK.Containers
{
  /// <summary>
  /// Holds one selection rule; a new instance selects every element in source order.
  /// </summary>
  public class CollectionRange
  {
    /// <summary>
    /// Every position used by these rules is a zero-based index into the collection being executed.
    /// </summary>
    public enum Type
    {
      /// <summary>
      /// returns all elements
      /// </summary>
      All,

      /// <summary>
      /// O - return all Odd elements 
      /// </summary>
      Odd,

      /// <summary>
      /// E - return all Even elements
      /// </summary>
      Even,

      /// <summary>
      /// 10-200-2 (every 2nd element between index 10 and 200)
      /// </summary>
      Range,

      /// <summary>
      /// 10,900,520  => elements with index 10, 900 and 520
      /// </summary>
      List,

      /// <summary>
      /// N elements counting from the beginning
      /// </summary>
      FirstN,

      /// <summary>
      /// N elements counting from the end till beginning
      /// </summary>
      LastN,

      /// <summary>
      /// "7*20" = N.th portion of P percent of the elements
      /// </summary>
      Portion,

      /// <summary>
      /// P Percentual elements counting from the beginning
      /// </summary>
      FirstP,

      /// <summary>
      /// P Percentual elements counting from the end till beginning
      /// </summary>
      LastP,

      /// <summary>
      /// All elements beginning from the element N till the last
      /// </summary>
      From,

      /// <summary>
      /// All elements beginning from the first till the element N
      /// </summary>
      Until,
    }

    /// <summary>
    /// Element count for FirstN and LastN, but the zero-based portion number for Portion.
    /// </summary>
    private int m_N = 0;
    /// <summary>
    /// Percentage from 0 to 100, used by FirstP, LastP and Portion.
    /// </summary>
    private int m_P = 0;
    /// <summary>
    /// Explicit indices for List, held by reference in the order given, with duplicates kept.
    /// </summary>
    private List<int> m_List;
    private Type m_RangeType = Type.All;
    /// <summary>
    /// Inclusive first index for Range, From and Until.
    /// </summary>
    private int m_Fst = 0;
    /// <summary>
    /// Inclusive last index; -1 means up to the last element, which is how From stores its open
    /// end.
    /// </summary>
    private int m_Lst = -1;
    /// <summary>
    /// Stride for the contiguous rules: 1 takes every element, 3 takes start, start+3 and so on.
    /// </summary>
    private int m_Step = 1;
    /// <summary>
    /// When set, the selected items are returned in reverse order; it does not change which items
    /// are chosen.
    /// </summary>
    private bool m_Reverse = false;

    /// <summary>
    /// Pattern wrappers that Parse builds on its first call and shares with every later call.
    /// </summary>
    private static RegexAssistant s_RAKeyword;
    private static RegexAssistant s_RARange;
    private static RegexAssistant s_RAPortion;
    private static RegexAssistant s_RAList;
    private static RegexAssistant s_RAN;
    private static RegexAssistant s_RAP;
    private static RegexAssistant s_RAFU;

    /// <summary>
    /// One explicit index; an index outside the collection yields nothing when executed.
    /// </summary>
    public void InitSingle(int index)
    {
      this.InitList(new System.Collections.Generic.List<int>(new int[] { index }));
    }

    /// <summary>
    /// The first element, expressed as FirstN with N = 1.
    /// </summary>
    public void InitSingleAsFirst()
    {
      this.InitN(CollectionRange.Type.FirstN, 1, 1);
    }

    public void InitSingleAsLast()
    {
      this.InitN(CollectionRange.Type.LastN, 1, 1);
    }

    /// <summary>
    /// first and last are inclusive. first greater than last is accepted and selects nothing, and a
    /// last past the end is clamped when executed. Example: 10, 20, 3 selects 10, 13, 16, 19.
    /// </summary>
    public void InitRange(int first, int last, int step = 1)
    {
      if (step <= 0)
        throw new ArgumentOutOfRangeException("Step must be non-0 positive number");

      if (first < 0)
        throw new ArgumentOutOfRangeException("All referred indices should be inside the collection");

      if (last < 0)
        throw new ArgumentOutOfRangeException("All referred indices should be inside the collection");

      this.m_RangeType = CollectionRange.Type.Range;
      this.m_Fst = first;
      this.m_Lst = last;
      this.m_Step = step;
    }

    //step - every step-th element must be included in output 
    //N - the number to depend the type
    //Type - whether first or last elements are being referred
    public void InitN(CollectionRange.Type rangeType, int n, int step = 1)
    {
      if (rangeType.NotIn(CollectionRange.Type.FirstN, CollectionRange.Type.LastN))
        throw new ArgumentOutOfRangeException("Only LastN and FirstN types are allowed");

      if (step <= 0)
        throw new ArgumentOutOfRangeException("Step must be non-0 positive number");

      this.m_RangeType = rangeType;
      // n is not validated. With n = 0, FirstN ends at index -1 and LastN starts past the end, so
      // nothing is selected.
      this.m_N = n;
      this.m_Step = step;
    }

    public void InitP(CollectionRange.Type rangeType, int p, int step = 1)
    {
      if (rangeType.NotIn(CollectionRange.Type.FirstP, CollectionRange.Type.LastP))
        throw new ArgumentOutOfRangeException("Only LastP and FirstP types are allowed");

      if (p < 0 || p > 100)
        throw new ArgumentOutOfRangeException("Percentage must be between 0 and 100");

      if (step <= 0)
        throw new ArgumentOutOfRangeException("Step must be non-0 positive number");

      this.m_RangeType = rangeType;
      this.m_P = p;
      this.m_Step = step;
    }

    public void InitFU(CollectionRange.Type rangeType, int n, int step = 1)
    {
      if (rangeType.NotIn(CollectionRange.Type.From, CollectionRange.Type.Until))
        throw new ArgumentOutOfRangeException("Only From and Until types are allowed");

      if (step <= 0)
        throw new ArgumentOutOfRangeException("Step must be non-0 positive number");

      if (n < 0)
        throw new ArgumentOutOfRangeException("All referred indices should be inside the collection");

      // From stores n as the start with an open end; Until stores 0..n inclusive, so Until with 3
      // selects indices 0 to 3.
      this.m_RangeType = rangeType;
      if (this.m_RangeType == CollectionRange.Type.From)
      {
        this.m_Fst = n;
        this.m_Lst = -1;
      }
      else
      {
        this.m_Fst = 0;
        this.m_Lst = n;
      }

      this.m_Step = step;
    }

    /// <summary>
    /// nPortion is a zero-based portion number and p is the portion size in percent: 2 and 20 on 10
    /// elements select indices 4 and 5.
    /// </summary>
    public void InitPortion(int nPortion, int p, int step = 1)
    {
      if (nPortion < 0)
        throw new ArgumentOutOfRangeException("Portion reference cannot be negative");

      if (p < 0 || p > 100)
        throw new ArgumentOutOfRangeException("Percentage must be between 0 and 100");

      if (step <= 0)
        throw new ArgumentOutOfRangeException("Step must be non-0 positive number");

      this.m_RangeType = CollectionRange.Type.Portion;
      this.m_N = nPortion;
      this.m_P = p;
      this.m_Step = step;
    }

    /// <summary>
    /// The list is stored without copying, so later changes to it by the caller affect later
    /// executions.
    /// </summary>
    public void InitList(List<int> indices)
    {
      this.m_RangeType = CollectionRange.Type.List;
      this.m_List = indices;
    }

    /// <summary>
    /// Odd and Even refer to positions, not to the values of the elements.
    /// </summary>
    public void InitPattern(CollectionRange.Type rangeType)//Odd/Even
    {
      if (rangeType.NotIn(CollectionRange.Type.Odd, CollectionRange.Type.Even))
        throw new ArgumentOutOfRangeException("Only Odd and Even patterns are supported");

      this.m_RangeType = rangeType;
    }

    /// <summary>
    /// Reversal is applied in ExecuteEx(IList&lt;T&gt;) after the rule has picked its items, so it
    /// combines with any rule.
    /// </summary>
    public void SetReverse()
    {
      m_Reverse = true;
    }

    /// <summary>
    /// Returns a configured range, or an all-elements range for null or empty text, or null when no
    /// form matches. Forms are tried in a fixed order, and the first that matches decides.
    /// </summary>
    public static CollectionRange Parse(string rangeDefinition)
    {
      const string REG_Keyword = @"^(?<Keyword>O(dd)?|E(ven)?|F(irst)?|L(ast)?)R?$";
      const string REG_Range = @"^(?<N1>\d+)\-(?<N2>\d+)(\-(?<STEP>\d+))?";
      const string REG_Portion = @"^(?<N>\d+)\*(?<P>\d+)(\-(?<STEP>\d+))?";//Warning: better say a Portion not the percentage
      const string REG_List = @"^((?<I>\d+))(,(?<I>\d+))*";

      const string REG_NType = @"^(?<Type>FN|LN)\-(?<N>\d+)(\-(?<STEP>\d+))?";
      const string REG_PType = @"^(?<Type>FP|LP)\-(?<P>\d+)(\-(?<STEP>\d+))?";
      const string REG_FUType = @"^(?<Type>FROM|UNTILL)\-(?<N>\d+)(\-(?<STEP>\d+))?";

      if (s_RAKeyword == null)
        s_RAKeyword = new RegexAssistant(REG_Keyword);

      if (s_RARange == null)
        s_RARange = new RegexAssistant(REG_Range);

      if (s_RAPortion == null)
        s_RAPortion = new RegexAssistant(REG_Portion);

      if (s_RAList == null)
        s_RAList = new RegexAssistant(REG_List);

      if (s_RAN == null)
        s_RAN = new RegexAssistant(REG_NType);

      if (s_RAFU == null)
        s_RAFU = new RegexAssistant(REG_FUType);

      if (s_RAP == null)
        s_RAP = new RegexAssistant(REG_PType);

      CollectionRange cr = new CollectionRange();
      if (rangeDefinition.IsNullOrEmpty())
        return cr;

      // A trailing R only sets the reverse flag; for example "OR" selects the odd positions and
      // returns them last-first.
      if (rangeDefinition.EndsWith("R"))
        cr.SetReverse();

      // R alone keeps the default All rule, so it means the whole collection in reverse.
      if (rangeDefinition == "R")
        return cr;

      Match m = null;
      m = s_RAKeyword.Match(rangeDefinition);
      if (m.Success)
      {
        // Only the first letter decides, so "O" and "Odd" behave alike.
        char c = m.Groups["Keyword"].Value.ToUpper()[0];
        switch (c)
        {
          case 'O':
            cr.InitPattern(CollectionRange.Type.Odd);
            break;
          case 'E':
            cr.InitPattern(CollectionRange.Type.Even);
            break;
          case 'F':
            cr.InitSingleAsFirst();
            break;
          case 'L':
            cr.InitSingleAsLast();
            break;
        }

        return cr;
      }

      //Range ... 1-300, 1-300-2 ....
      Dictionary<string, string> dt = s_RARange.Match(rangeDefinition, new string[] { "N1", "N2", "STEP" });
      // Range is tried before List because the list pattern also matches the leading number of
      // "1-300". An absent STEP group gives a step of 1.
      if (dt != null)
      {
        EVRIVIK.Common.DictionaryAssistant<string, string> da = dt.AssistedDictionary();
        int n1 = (int)da["N1"];
        int n2 = (int)da["N2"];


        //step
        ValueAssistant va = da["STEP"];
        int n3 = va.IsBlank ? 1 : va.IntValue;

        cr.InitRange(n1, n2, n3);

        return cr;
      }

      // Portion text is "N*P": "2*20" means the third block of 20 percent.
      dt = s_RAPortion.Match(rangeDefinition, new string[] { "N", "P", "STEP" });
      if (dt != null)
      {
        EVRIVIK.Common.DictionaryAssistant<string, string> da = dt.AssistedDictionary();
        int n = (int)da["N"];
        int p = (int)da["P"];

        //step
        ValueAssistant va = da["STEP"];
        int n3 = va.IsBlank ? 1 : va.IntValue;

        cr.InitPortion(n, p, n3);

        return cr;
      }

      // FN-n and LN-n select the first or last n elements, with an optional -step suffix.
      dt = s_RAN.Match(rangeDefinition, new string[] { "N", "TYPE", "STEP" });
      if (dt != null)
      {
        EVRIVIK.Common.DictionaryAssistant<string, string> da = dt.AssistedDictionary();

        CollectionRange.Type rangeType = (CollectionRange.Type)(((string)da["TYPE"]) == "FN" ? CollectionRange.Type.FirstN : CollectionRange.Type.LastN);
        int n = (int)da["N"];

        //step
        ValueAssistant va = da["STEP"];
        int n3 = va.IsBlank ? 1 : va.IntValue;

        cr.InitN(rangeType, n, n3);

        return cr;
      }

      // FROM-n selects from index n to the end, and UNTILL-n selects from 0 through n.
      dt = s_RAFU.Match(rangeDefinition, new string[] { "N", "TYPE", "STEP" });
      if (dt != null)
      {
        DictionaryAssistant<string, string> da = dt.AssistedDictionary();

        CollectionRange.Type rangeType = (CollectionRange.Type)(((string)da["TYPE"]) == "FROM" ? CollectionRange.Type.From : CollectionRange.Type.Until);
        int n = (int)da["N"];

        //step
        ValueAssistant va = da["STEP"];
        int n3 = va.IsBlank ? 1 : va.IntValue;

        cr.InitFU(rangeType, n, n3);

        return cr;
      }

      // FP-p and LP-p select the first or last p percent of the elements.
      dt = s_RAP.Match(rangeDefinition, new string[] { "P", "TYPE", "STEP" });
      if (dt != null)
      {
        DictionaryAssistant<string, string> da = dt.AssistedDictionary();

        CollectionRange.Type rangeType = (CollectionRange.Type)(((string)da["TYPE"]) == "FP" ? CollectionRange.Type.FirstP : CollectionRange.Type.LastP);
        int p = (int)da["P"];

        //step
        ValueAssistant va = da["STEP"];
        int n3 = va.IsBlank ? 1 : va.IntValue;

        cr.InitP(rangeType, p, n3);

        return cr;
      }

      // Last form tried: comma-separated indices such as "10,900,520", kept in the order written.
      m = s_RAList.Match(rangeDefinition);
      if (m.Success)
      {
        List<int> lstTmp = new List<int>();
        Group g = m.Groups["I"];
        foreach (Capture c in g.Captures)
        {
          lstTmp.Add((int)(ValueAssistant)c.Value.AssistedStringValue());
        }

        cr.InitList(lstTmp);

        return cr;
      }

      // Text that matches none of the forms yields null rather than an exception.
      return null;
    }

    public static CollectionRange RangeAsFirst()
    {
      CollectionRange cr = new CollectionRange();
      cr.InitSingleAsFirst();
      return cr;
    }

    public static CollectionRange RangeAsLast()
    {
      CollectionRange cr = new CollectionRange();
      cr.InitSingleAsLast();
      return cr;
    }

    /// <summary>
    /// Pairs a selected item with its zero-based position in the list the rule was applied to, so
    /// callers can map results back to that list.
    /// </summary>
    public class RangeItem<T>
    {
      public int OriginalIndex { get; internal set; }
      public T Item { get; internal set; }
    }

    /// <summary>
    /// Strips the index wrappers for the non-generic overloads, whose ExecuteEx results come from
    /// the List&lt;object&gt; path and so hold RangeItem&lt;object&gt; entries.
    /// </summary>
    private IEnumerable _ConvertToPlain(IEnumerable ritems)
    {
      if (ritems == null)
        return null;

      List<object> lst = new List<object>();
      foreach (RangeItem<object> ri in ritems)
        lst.Add(ri.Item);
      return lst;
    }

    private IEnumerable<T> _ConvertToPlain<T>(IEnumerable<RangeItem<T>> ritems)
    {
      if (ritems == null)
        return null;

      List<T> lst = new List<T>();
      foreach (RangeItem<T> ri in ritems)
        lst.Add(ri.Item);
      return lst;
    }

    public IEnumerable<System.Data.DataRow> Execute(System.Data.DataTable dt)
    {
      return _ConvertToPlain(ExecuteEx(dt));
    }

    public IEnumerable<CollectionRange.RangeItem<System.Data.DataRow>> ExecuteEx(System.Data.DataTable dt)
    {
      if (dt == null)
        return null;
      // Rows come from the table's DefaultView, so that view's current sort and row filter decide
      // their order and which rows are present.
      return ExecuteEx(dt.DefaultView);
    }

    public IEnumerable<System.Data.DataRow> Execute(System.Data.DataView dv)
    {
      return _ConvertToPlain(ExecuteEx(dv));
    }

    public IEnumerable<CollectionRange.RangeItem<System.Data.DataRow>> ExecuteEx(System.Data.DataView dv)
    {
      if (dv == null)
        return null;

      List<System.Data.DataRow> lstDatarows = new List<System.Data.DataRow>();
      // The view is copied row by row so the rule can index it; OriginalIndex then refers to the
      // position in the view.
      foreach (System.Data.DataRowView drv in dv)
      {
        lstDatarows.Add(drv.Row);
      }
      return ExecuteEx(lstDatarows);
    }

    public IEnumerable Execute(System.ComponentModel.IListSource source)
    {
      return _ConvertToPlain(ExecuteEx(source));
    }

    public IEnumerable ExecuteEx(System.ComponentModel.IListSource source)
    {
      if (source == null)
        return null;

      return ExecuteEx(source.GetList());
    }

    public IEnumerable Execute(System.Collections.IEnumerable source)
    {
      return _ConvertToPlain(ExecuteEx(source));
    }

    public IEnumerable ExecuteEx(System.Collections.IEnumerable source)
    {
      if (source == null)
        return null;

      List<object> lstSource = new List<object>();
      foreach (object o in source)
      {
        lstSource.Add(o);
      };
      return ExecuteEx(lstSource);
    }

    public IEnumerable<T> Execute<T>(IEnumerable<T> source)
    {
      return _ConvertToPlain<T>(ExecuteEx(source));
    }

    public IEnumerable<CollectionRange.RangeItem<T>> ExecuteEx<T>(IEnumerable<T> source)
    {
      if (source == null)
        return null;

      IList<T> lst = null;
      // An existing IList<T> is used directly; any other sequence is copied once so the rule can
      // index it.
      if (source is IList<T>)
      {
        lst = source as IList<T>;
      }
      else
      {
        List<T> l = new List<T>();
        l.AddRange(source);
        lst = l;
      }

      return ExecuteEx(lst);
    }

    public IList<CollectionRange.RangeItem<T>> ExecuteEx<T>(IList<T> source)
    {
      IList<RangeItem<T>> lstOut = _ExecuteImpl(source);
      if (lstOut != null && this.m_Reverse)
      {
        if (lstOut.Count > 0)
        {
          // The cast holds because _ExecuteImpl builds its results as a List<RangeItem<T>>. The
          // list is reversed in place, and OriginalIndex still reports source positions.
          List<CollectionRange.RangeItem<T>> l = (List<CollectionRange.RangeItem<T>>)lstOut;
          l.Reverse();
        }
      }
      return lstOut;
    }

    private void AddRI<T>(int i, IList<T> source, List<RangeItem<T>> lst)
    {
      lst.Add(new CollectionRange.RangeItem<T>
      {
        Item = source[i],
        OriginalIndex = i,
      });
    }

    /// <summary>
    /// All, Odd and Even return straight away. The contiguous rules compute an inclusive start and
    /// end and step through them. List is handled last, recognized because n_start stays -1.
    /// </summary>
    private IList<CollectionRange.RangeItem<T>> _ExecuteImpl<T>(IList<T> source)
    {
      if (source == null)
        return null;

      // An empty source yields an empty list for any rule, before the List null check is reached.
      if (source.Count == 0)
        return new List<RangeItem<T>>();

      //How many elements are in the collection
      int n_length = source.Count;

      List<RangeItem<T>> lst = new List<RangeItem<T>>();

      if (this.m_RangeType == CollectionRange.Type.All)
      {
        for (int i = 0; i < n_length; i++)
          AddRI(i, source, lst);
        
        return lst;
      }

      if (this.m_RangeType == CollectionRange.Type.Odd)
      {
        // On 5 elements, Odd gives 1, 3 and Even gives 0, 2, 4.
        for (int i = 1; i < n_length; i += 2)
          AddRI(i, source, lst);
  
        return lst;
      }

      if (this.m_RangeType == CollectionRange.Type.Even)
      {
        for (int i = 0; i < n_length; i += 2)
          AddRI(i, source, lst);

        return lst;
      }

      //starting index of the tested record
      int n_start = -1;

      //final index of the tested record
      int n_end = -1;

      if (this.m_RangeType == CollectionRange.Type.FirstN)
      {
        // FirstN with N = 3 on 10 elements gives 0..2; an N larger than the count is clamped to
        // the last index.
        n_start = 0;
        // & n1 records 
        n_end = n_start + this.m_N - 1;
        // but not more than
        if (n_end >= n_length)
          n_end = n_length - 1;
      }
      else if (this.m_RangeType == CollectionRange.Type.LastN)
      {
        // LastN with N = 3 on 10 elements gives 7..9; the start is clamped at 0 when N exceeds the
        // count.
        n_end = n_length - 1;
        n_start = n_end - this.m_N + 1;
        if (n_start < 0)
          n_start = 0;
      }
      else if (this.m_RangeType == CollectionRange.Type.FirstP)
      {
        // Percent counts use integer division: 25 percent of 10 elements is 2, so FirstP covers
        // 0..1 and LastP covers 8..9.
        int n_count = n_length * this.m_P / 100;

        n_start = 0;
        // & n1 records 
        n_end = n_start + n_count - 1;
        // but not more than
        if (n_end >= n_length)
          n_end = n_length - 1;
      }
      else if (this.m_RangeType == CollectionRange.Type.LastP)
      {
        int n_count = n_length * this.m_P / 100;

        n_end = n_length - 1;
        n_start = n_end - n_count + 1;
        if (n_start < 0)
          n_start = 0;
      }
      else if (this.m_RangeType == CollectionRange.Type.Portion)
      {
        // The portion size m uses integer division too. The start is the portion number times m,
        // so 2*20 on 10 elements covers 4..5, and 0 percent selects nothing.
        int m = n_length * this.m_P / 100;
        n_start = this.m_N * m;

        n_end = n_start + m - 1;
        if (n_end >= n_length)
          n_end = n_length - 1;
      }
      else if (this.m_RangeType.In(CollectionRange.Type.Range, CollectionRange.Type.From, CollectionRange.Type.Until))
      {
        //Range: (xxx, yyy) = e.g. Range[xxx, yyy]
        n_start = this.m_Fst;
        n_end = this.m_Lst;
        // -1 is the open end stored by From. An end past the collection is clamped, while a start
        // past it leaves the loop empty.
        if (this.m_Lst == -1)
          n_end = n_length - 1;

        if (n_end >= n_length)
          n_end = n_length - 1;
      }

      // A non-negative start marks a contiguous rule. The loop steps through the inclusive bounds
      // by m_Step, so 0..9 with step 4 gives 0, 4, 8.
      if (n_start >= 0)
      {
        for (int i = n_start; i <= n_end; i += this.m_Step)
        {
          AddRI(i, source, lst);
        }

        return lst;
      }

      // Reached by List, whose start stays -1; it needs InitList to have supplied a list.
      if (this.m_List == null)
        throw new ArgumentNullException("Requested list of indices is missing");

      if (this.m_List.IsNotEmpty(false))
      {
        foreach (int i in this.m_List)
        {
          // Negative and out-of-range indices are skipped without error; duplicates and the given
          // order are kept.
          if (i < 0)
            continue;

          if (i >= n_length)
            continue; //out of range

          AddRI(i, source, lst);
        }
      }

      return lst;
    }
  }
}
