/*
 * Flattens an object graph, by reflection, into Record entries keyed by dotted field paths such as
 * "Outer.Inner" or "Items.2". Start walks the non-readonly instance fields of the root.
 * WalkElement decides, by field type, whether to emit a leaf record, recurse into a class or
 * struct, or pass the value to WalkArray or WalkList. Those two emit one record for a run of
 * same-typed simple elements, or else one path per element. Records go into a caller-supplied
 * list, kept in ordinal key order or in walk order; a repeated key raises InternalException.
 * KeyName and FieldInfoList are shared walk state that each level trims or swaps back after
 * recursing.
 */
using System;
using System.Reflection;


namespace Teltavan
{

public class WalkClassFields
{
/// <summary>
/// Arrays and lists with this many or more items are rejected.
/// </summary>
public const int ArrayMaxLength = 65536;

public enum ParentTypes
    {
    Object,
    Array,
    List
    }

/// <summary>
/// Equality and ordering use only Key, compared ordinally, so List.Contains and BinarySearch find
/// records by path alone.
/// </summary>
public class Record:IEquatable<Record>,IComparable<Record>
    {
    public string               Key;

    public Type                 Typ;
    /// <summary>
    /// Value read during the walk for leaf records; null for whole-array and whole-list records.
    /// </summary>
    public object               Obj;
    public FieldInfo            Field;
    /// <summary>
    /// The object whose field holds the value, or the array or list for element records; for fields
    /// inside structs it stays the nearest enclosing class instance.
    /// </summary>
    public object               Parent;
    public ParentTypes          ParentType;
    /// <summary>
    /// Index is the element index for per-element records, or the first index for whole-collection
    /// records; UpperBound is the last index, or int.MaxValue for single leaves.
    /// </summary>
    public int                  Index, UpperBound;
    /// <summary>
    /// Struct fields leading from Parent down to Field, outermost first; an empty chain is stored
    /// as null.
    /// </summary>
    public FieldInfo[]          Nested;
    public bool                 Used;

    /// <summary>
    /// Sets only Key; Equals and CompareTo read nothing else, so this is enough for a lookup.
    /// </summary>
    public Record(string Key)
        {
        this.Key                = Key;
        }

    public Record(string Key,
        Type            Typ,
        object          Obj,
        FieldInfo       Field,
        object          Parent,
        ParentTypes     ParentType,
        int             Index,
        int             UpperBound,
        FieldInfo[]     Nested)
        {
        this.Key                = Key;

        this.Typ                = Typ;
        this.Obj                = Obj;
        this.Field              = Field;
        this.Parent             = Parent;
        this.ParentType         = ParentType;
        this.Index              = Index;
        this.UpperBound         = UpperBound;
        this.Nested             = Nested;
        if (this.Nested != null && this.Nested.Length <= 0)
            this.Nested = null;

        this.Used               = false;
        }

    public bool Equals(Record other)
        {
        return this.Key == other.Key;
        }

    public int CompareTo(Record Other)
        {
        return string.CompareOrdinal(this.Key, Other.Key);
        }
    }

private System.Collections.Generic.List<Record> Recs;
private bool                                    Sorted;
private System.Text.StringBuilder               KeyName;
private System.Collections.Generic.List<System.Reflection.FieldInfo> FieldInfoList;

public WalkClassFields(
    System.Collections.Generic.List<Record>     Records,
    bool                    SortList)
    {
    // The list is used as given; in sorted mode it must already be in ordinal key order for
    // BinarySearch to place new records correctly.
    this.Recs               = Records;
    this.Sorted             = SortList;
    this.KeyName            = new System.Text.StringBuilder(128);
    this.FieldInfoList      = new System.Collections.Generic.List<System.Reflection.FieldInfo>(4);
    }

private void AddRec(Record Rec)
    {
    if (Sorted)
        {
        // A negative result is the bitwise complement of the insertion point, so inserting at ~i
        // keeps the order; a non-negative result means the key exists and falls through to the
        // duplicate exception.
        int i = this.Recs.BinarySearch(Rec);
        if (i < 0)
            {
            this.Recs.Insert(~i, Rec);
            return;
            }
        }
    else
        {
        // Unsorted mode detects duplicates with a linear scan for each added record.
        if (this.Recs.Contains(Rec))
            {
            throw new InternalException("Duplicate \"" + Rec.Key + "\".");
            }

        this.Recs.Add(Rec);
        return;
        }

    throw new InternalException("Duplicate \"" + Rec.Key + "\".");
    }

public void Start(Type typ, object obj)
    {
    // Reset so the same walker can walk another root.
    this.KeyName.Length = 0;
    this.FieldInfoList.Clear();

    if (!typ.IsClass)
        {
        throw new ArgumentException("typ");
        }

    // The root object serves as its own Parent.
    WalkObject(typ, obj, obj, ParentTypes.Object, 0);
    }

private void WalkObject(Type typ, object obj, object Parent, ParentTypes ParentType, int Index)
    {
    // Each field at this level rewrites the key from this length, so siblings share the prefix and
    // the previous sibling's name is discarded.
    int save = this.KeyName.Length;

    MemberInfo[] fields = System.Runtime.Serialization.FormatterServices.GetSerializableMembers(typ);
    for (int i=0,n=fields.Length;i<n;i++)
        {
        if (0 != (fields[i].MemberType & MemberTypes.Field))
            {
            FieldInfo field = (FieldInfo) fields[i];
            // Readonly and static fields are skipped, so only assignable instance fields produce
            // keys.
            if (!field.IsInitOnly && !field.IsStatic)
                {
                object tmp = field.GetValue(obj);
                Type typ2  = field.FieldType;

                this.KeyName.Length = save;
                this.KeyName.Append(field.Name);
                WalkElement(typ2,tmp,field,Parent,ParentType,Index);
                }
            }
        }
    }

private void WalkElement(Type t, object o, FieldInfo fi, object Parent, ParentTypes ParentType, int Index)
    {
    // Arrays and lists are tested before the leaf types; string implements neither IList, so it
    // stays a leaf.
    if (t.IsArray)
        {
        WalkArray((Array)o);
        }
    else
    if (IsList(t))
        {
        WalkList((System.Collections.IList)o);
        }
    else
    if (
        t == typeof(bool) ||
        t == typeof(byte) ||
        t == typeof(sbyte) ||
        t == typeof(short) ||
        t == typeof(ushort) ||
        t == typeof(int) ||
        t == typeof(uint) ||
        t == typeof(long) ||
        t == typeof(ulong) ||
        t == typeof(char) ||
        t == typeof(double) ||
        t == typeof(float) ||
        t == typeof(string) ||
        t == typeof(System.Text.StringBuilder) ||
        t == typeof(Structs.FormStateFix) ||
        t == typeof(Structs.FormStateSize) ||
        t.IsEnum)
        {
        // Leaf record: Obj holds the current value, and ToArray copies the struct chain so later
        // pushes and pops on FieldInfoList do not change it.
        Record rec = new Record(this.KeyName.ToString(),t,o,fi,Parent,ParentType,Index,int.MaxValue,this.FieldInfoList.ToArray());
        AddRec(rec);
        }
    else
    if (t.IsPrimitive)
        {
        // Primitives outside the leaf list, such as IntPtr, are rejected.
        throw new InternalException(this.KeyName.ToString() + " is an unsupported primitive.");
        }
    else
    if (t.IsClass)
        {
        // Null class fields are rejected rather than skipped, so every class-typed field in the
        // graph must be populated.
        if (o == null)
            {
            throw new ArgumentNullException(this.KeyName.ToString());
            }

        this.KeyName.Append('.');

        // A nested class object becomes its own Parent, so its struct chain starts empty; the
        // outer chain is restored after the recursion.
        System.Collections.Generic.List<FieldInfo> list = this.FieldInfoList;
        this.FieldInfoList = new System.Collections.Generic.List<FieldInfo>(4);

        WalkObject(t,o,o,ParentTypes.Object,0);

        this.FieldInfoList = list;
        }
    else
    if (t.IsValueType)
        {
        // Structs are walked only as fields of objects. Parent stays the enclosing object, and the
        // field is pushed on FieldInfoList so leaves record the path to it, then popped. A struct
        // element of an array or list that is not a leaf type reaches the exception below.
        if (ParentType == ParentTypes.Object)
            {
            if (o == null)
                {
                throw new ArgumentNullException(this.KeyName.ToString());
                }

            this.KeyName.Append('.');
            this.FieldInfoList.Add(fi);
            WalkObject(t,o,Parent,ParentTypes.Object,0);
            this.FieldInfoList.RemoveAt(this.FieldInfoList.Count-1);
            }
        else
            {
            throw new InternalException(this.KeyName.ToString() + " has unsupported value/struct type.");
            }
        }
    else
        {
        throw new InternalException(this.KeyName.ToString() + " is not supported (unknown).");
        }
    }

private void WalkArray(Array a)
    {
    if (a == null)
        {
        throw new ArgumentNullException(this.KeyName.ToString());
        }

    // Read-only collections are skipped and produce no record.
    if (a.IsReadOnly)
        {
        return; // "ignored"
        }

    if (a.Rank != 1)
        {
        throw new InternalException(this.KeyName.ToString() + " is multidimensional.");
        }

    int lowerBound = a.GetLowerBound(0);
    int upperBound = a.GetUpperBound(0);

    // For example, 65536 elements are rejected and 65535 are accepted.
    if (a.GetLongLength(0) >= WalkClassFields.ArrayMaxLength || lowerBound >= int.MaxValue || upperBound >= int.MaxValue)
        {
        throw new InternalException(this.KeyName.ToString() + " has too many items.");
        }

    if (upperBound < lowerBound)
        {
        // An empty array is an error, unlike an empty list.
        throw new InternalException(this.KeyName.ToString() + " has no items.");
        }

    System.Type t = a.GetType();
    System.Type defElemType = t.GetElementType();
    // A declared element type of object is left open and taken from the first non-null element.
    System.Type elemType = (defElemType == typeof(object)) ? null : defElemType;
    object  o;

    for (int i=lowerBound;i<=upperBound;i++)
        {
        o = a.GetValue(i);
        t = (o == null) ? elemType : o.GetType();

        if (elemType == null)
            elemType = t;

        // The first element whose type differs from the inferred one, or is not simple, switches
        // to per-element mode. The inner loop restarts at lowerBound, reuses i and returns, so the
        // outer loop never resumes. For example, object[] {1, "a"} gives "Name.0" and "Name.1",
        // while int[] {1,2,3} gives one "Name" record with Index 0 and UpperBound 2.
        if (t != null && (elemType != t || !IsSimpleElement(t)))
            {
            this.KeyName.Append('.');
            int save = this.KeyName.Length;

            for (i=lowerBound;i<=upperBound;i++)
                {
                this.KeyName.Length = save;
                this.KeyName.Append(
                    i.ToString(System.Globalization.CultureInfo.InvariantCulture));

                o = a.GetValue(i);
                // A null element is walked with the declared type; if that is a class type with no
                // leaf rule (object included), WalkElement throws ArgumentNullException.
                t = (o == null) ? defElemType : o.GetType();
                WalkElement(t,o,null,a,ParentTypes.Array,i);
                }

            return;
            }
        }

    // An object-typed array whose elements are all null produces no record.
    if (elemType == null)
        return;

    Record rec = new Record(
        this.KeyName.ToString(),
        elemType,
        null,
        null,
        a,ParentTypes.Array,lowerBound,upperBound,null);

    AddRec(rec);
    }

private void WalkList(System.Collections.IList a)
    {
    if (a == null)
        {
        throw new ArgumentNullException(this.KeyName.ToString());
        }

    if (a.IsReadOnly)
        {
        return; // "ignored"
        }

    // Holds Count; the loops run below it, and the record stores Count - 1 as the last index.
    int upperBound = a.Count;

    if (upperBound < 0 || upperBound >= WalkClassFields.ArrayMaxLength)
        {
        throw new InternalException(this.KeyName.ToString() + " has too many items.");
        }

    System.Type t = a.GetType();
    // For a list type that is not an array this is null; a generic list type uses its single type
    // argument instead, and a generic type with any other argument count is rejected.
    System.Type defElemType = t.GetElementType();

    if (t.IsGenericType)
        {
        System.Type[] types = t.GetGenericArguments();
        if (types.Length != 1)
            throw new InternalException("Invalid IList<>.");
        defElemType = types[0];
        }

    System.Type elemType = (defElemType == typeof(object)) ? null : defElemType;
    object      o;

    for (int i=0;i<upperBound;i++)
        {
        o = a[i];
        t = (o == null) ? elemType : o.GetType();

        if (elemType == null)
            elemType = t;

        if (t != null && (elemType != t || !IsSimpleElement(t)))
            {
            this.KeyName.Append('.');
            int save = this.KeyName.Length;

            for (i=0;i<upperBound;i++)
                {
                this.KeyName.Length = save;
                this.KeyName.Append(
                    i.ToString(System.Globalization.CultureInfo.InvariantCulture));

                o = a[i];
                t = (o == null) ? defElemType : o.GetType();
                WalkElement(t,o,null,a,ParentTypes.List,i);
                }

            return;
            }
        }

    // An empty generic list of a non-object type still yields a record with Index 0 and UpperBound
    // -1; an empty or all-null untyped list yields none.
    if (elemType == null)
        return;

    Record rec = new Record(
        this.KeyName.ToString(),
        elemType,
        null,
        null,
        a,ParentTypes.List,0,upperBound-1,null);

    AddRec(rec);
    }

/// <summary>
/// Same leaf set as WalkElement minus the two FormState structs, so arrays or lists of those
/// produce one record per element.
/// </summary>
private bool IsSimpleElement(Type t)
    {
    if (t.IsArray)
        {
        return false;
        }

    if (
        t == typeof(bool) ||
        t == typeof(byte) ||
        t == typeof(sbyte) ||
        t == typeof(short) ||
        t == typeof(ushort) ||
        t == typeof(int) ||
        t == typeof(uint) ||
        t == typeof(long) ||
        t == typeof(ulong) ||
        t == typeof(char) ||
        t == typeof(double) ||
        t == typeof(float) ||
        t == typeof(string) ||
        t == typeof(System.Text.StringBuilder) ||
        t.IsEnum)
        {
        return true;
        }

    return false;
    }

private bool IsList(Type Typ)
    {
    // True for a type implementing IList<T> or the non-generic IList; arrays also match, but
    // WalkElement handles them first.
    Type[] interfaces = Typ.GetInterfaces();
    foreach (var intf in interfaces)
        {
        if (intf.IsGenericType)
            {
            if (intf.GetGenericTypeDefinition() != typeof(System.Collections.Generic.IList<>))
                {
                continue;
                }
            }
        else
        if (intf != typeof(System.Collections.IList))
            {
            continue;
            }

        return true;
        }

    return false;
    }
}

}
