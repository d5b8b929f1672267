using System;
using System.Data;

namespace EVRIVIK.DataAccess
{
   /// <summary>Used in SP parameter mapping when direction is not evident in the parameter itself - i.e. a blob</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class NotMappedAttribute:Attribute
   {}

   /// <summary>Indicator attribute used to set parameter direction in mapping mode other than in</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class DirectionAttribute:Attribute
   {
      /// <summary>Gets or sets the explicit ParameterDirection</summary>
      public ParameterDirection Direction {get; set;}

      /// <summary>Ctor</summary>
      /// <param name="direction">Provide the ParameterDirection</param>
      public DirectionAttribute(ParameterDirection direction)
      {
         Direction = direction;
      }
   }

   /// <summary>Indicator attribute used to indicate the type and structure name associated with a SQL2008+ structured variable</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class StructuredTypeAttribute:Attribute
   {
      /// <summary>Gets or Sets the SQL2008 structure type name</summary>
      public string StructureTypeName {get;set;}
      /// <summary>Gets or Sets the SQL2008 value name used internally in the SP</summary>
      public string StructureValueName {get;set;}

      /// <summary>Ctor</summary>
      /// <param name="typeName">The SQL2008 structure type</param>
      /// <param name="valueName">The internal structure name</param>
      public StructuredTypeAttribute(string typeName, string valueName)
      {
         StructureTypeName = typeName;
         StructureValueName = valueName;
      }
   }

   //these conditional provide a better and more maintainable way to define and control 
   //the dynamic parts of a query, like "Where" attributes or "is Null" attributes 
   //when Optional of Conditional parameters are used.

   ///<summary>Indicator attribute used to indicate the paramter is a condition that uses given field name and a format for adding the paramater to a query</summary>
   [AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
   public class ConditionAttribute:System.Attribute
   {
      ///<summary>Ctor - sets the default equality format</summary>
      public ConditionAttribute()
      {
         // Placeholders are filled as {0} for the parameter name, {1} and {2} for the field text,
         // and the parameter gets an "@" prefix.
         Format = "({1}{2} = @{0})";
      }

      ///<summary>The format used on the query for that conditional</summary>
      public virtual string Format {get;set;}

      ///<summary>The name of the field defined in the query for the parameter</summary>
      public virtual string FieldName {get;set;}

   }


   ///<summary>Binary Operator used on the conditional which uses given field name and a format for adding the paramater to a query</summary>
   [AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
   public class BinaryOpAttribute: ConditionAttribute
   {
      private string oprator;
         
      ///<summary>The format used on the query for that conditional</summary>
      public override string Format
      {
         // Format is get-only here, so a Format value set in an attribute usage is ignored.
         get {  return  "({1}{2} " + Operator + " @{0})";}
      }

      ///<summary>The Boolean operator expression to be used</summary>
      public string Operator 
      { 
         get 
         {
            if(!string.IsNullOrEmpty(oprator)) return oprator;
            // An unset or empty Operator falls back to " = ". With the surrounding spaces, this
            // gives double spaces around the operator.
            return " = ";
         }
         set{oprator = value;}
      }
   }

   ///<summary>Binary Operator followed by an OR clause and null check used on the conditional which uses given field name and a format for adding the paramater to a query.
   /// The OR clause is added at the end of the attribute with null string to be replaced so that using this attribute at the beg or end of text shouldn't cause any problems</summary>
   [AttributeUsage(AttributeTargets.Property , AllowMultiple=true)]
   public class BinaryOpOrNullAttribute: ConditionAttribute
   {
      private string oprator;
         
      ///<summary>The format used on the query for that conditional with an 'OR' clause and and is null clause at the end</summary>
      public override string Format
      {

         // The "or ... is null" clause matches rows whose field is null as well, whatever the
         // parameter value is.
         get {  return  "({1}{2} " + Operator + " @{0} or {1}{2} is null)";}
      }

      ///<summary>The Boolean operator expression to be used</summary>
      public string Operator 
      { 
         get 
         {
            if(!string.IsNullOrEmpty(oprator)) return oprator;
            return " = ";
         }
         set{oprator = value;}
      }
   }
      
   ///<summary>LikeAttribute used on the conditional which uses given field name and a format for adding the paramater to a query</summary>
   [AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
   public class LikeAttribute: ConditionAttribute
   {
         
      ///<summary>The format used on the query for that conditional</summary>
      public override string Format
      {
         get 
         {
            // "[" is escaped first so that the brackets added for "_" and "%" are not escaped
            // again. The parameter then matches literally anywhere in the field.
            return @"({1}{2} like ('%' + REPLACE(REPLACE(REPLACE(@{0}, N'[', N'[[]'),N'_', N'[_]'),N'%', N'[%]') + N'%') )";
            }
      }
   }
      
   ///<summary>LikeStartAttribute used on the conditional which uses given field name and a format for adding the paramater to a query. In this case, it guarantees that the returning records will start with the paramter or have '%' before the search term.</summary>
   [AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
   public class LikeStartAttribute: ConditionAttribute
   {   
      ///<summary>The format used on the query for that conditional</summary>
      public override string Format
      {
         get
         {
            // With no leading "%", only values that start with the literal parameter text match.
            return @"({1}{2} like (REPLACE(REPLACE(REPLACE(@{0}, N'[', N'[[]'),N'_', N'[_]'),N'%', N'[%]') + N'%') )";
         }
      }
   }

}
