/*
 * Criteria is the abstract base for a tree of query conditions over one entity type, and it turns
 * a text filter into such a tree. Parse strips redundant outer parentheses and splits the text on
 * top-level OR, then on AND. Each split is wrapped in a Conjunction, and every piece is reparsed
 * from the OR level until it holds no conjunction; ParseComparison then builds an Expression from
 * one operator and two arguments. Operator text comes from the data store on each call, and all
 * text searching goes through the case-insensitive IndexOfAnyString. Each instance also carries
 * order-by, paging, a name and parent/child types, while subclasses supply the SQL text, joins and
 * command parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Security.Permissions;
using System.Text;
using System.Data;

namespace Retina
{
	public abstract class Criteria : ICloneable
	{
		#region Members
		public const CriteriaOperator  Equal =					CriteriaOperator.Equal;
		public const CriteriaOperator  GreaterThan =				CriteriaOperator.GreaterThan;
		public const CriteriaOperator  LessThan =				CriteriaOperator.LessThan;
		public const CriteriaOperator  GreaterThanOrEqual =		CriteriaOperator.GreaterThanOrEqual;
		public const CriteriaOperator  LessThanOrEqual =			CriteriaOperator.LessThanOrEqual;
		public const CriteriaOperator  Contains =				CriteriaOperator.Contains;
		public const CriteriaOperator  StartsWith =				CriteriaOperator.StartsWith;
		public const CriteriaOperator  Between =					CriteriaOperator.Between;
		public const CriteriaOperator  NotEqual =				CriteriaOperator.NotEqual;
		public const CriteriaOperator  NotGreaterThan =			CriteriaOperator.NotGreaterThan;
		public const CriteriaOperator  NotLessThan =				CriteriaOperator.NotLessThan;
		public const CriteriaOperator  NotGreaterThanOrEqual =	CriteriaOperator.NotGreaterThanOrEqual;
		public const CriteriaOperator  NotLessThanOrEqual =		CriteriaOperator.NotLessThanOrEqual;
		public const CriteriaOperator  NotContains =				CriteriaOperator.NotContains;
		public const CriteriaOperator  NotStartsWith =			CriteriaOperator.NotStartsWith;
		public const CriteriaOperator  NotBetween =				CriteriaOperator.NotBetween;
		public const CriteriaOperator  IsNull = CriteriaOperator.IsNull;
		public const CriteriaOperator  NotIsNull = CriteriaOperator.NotIsNull;

		public const CriteriaConjunction And =			 CriteriaConjunction.And;
		public const CriteriaConjunction Or =			CriteriaConjunction.Or;
		private Type type;
		private Type parentType;
		private Type childType;
	
		private int _pageSize = 100;
		private int _pageNumber = -1;
		
		private bool isEmpty;
		private OrderByCollection orderBy;
		private string name;

		/// <summary>
		/// Filled by the static constructor with the enum names of _functions, in the same order:
		/// "Avg", "Max", "Min".
		/// </summary>
		private static string[] _stringFunc;

		/// <summary>
		/// Filled once by the static constructor via GetSeparators, giving "And", "Or", "(", ")".
		/// </summary>
		private static string[] _separators;

		private static CriteriaConjunction[] _conjunctions = { CriteriaConjunction.And, CriteriaConjunction.Or };
		/// <summary>
		/// Split order used by ParseRecursive: OR is split first, so it binds loosest and AND binds
		/// tighter; "a AND b OR c" becomes Or(And(a, b), c).
		/// </summary>
		private static CriteriaConjunction[] _precedence = { CriteriaConjunction.Or, CriteriaConjunction.And };

		/// <summary>
		/// ParseComparison turns each entry into data-store text by position, so the index of a
		/// matched string in that text array is also the index of its operator here.
		/// </summary>
		private static CriteriaOperator[] _operators = {
														   CriteriaOperator.Between,
														   CriteriaOperator.Contains,
														   CriteriaOperator.Equal,
														   CriteriaOperator.GreaterThan,
														   CriteriaOperator.GreaterThanOrEqual,
														   CriteriaOperator.LessThan,
														   CriteriaOperator.LessThanOrEqual,
														   CriteriaOperator.NotBetween,
														   CriteriaOperator.NotContains,
														   CriteriaOperator.NotEqual,
														   CriteriaOperator.NotGreaterThan,
														   CriteriaOperator.NotGreaterThanOrEqual,
														   CriteriaOperator.NotLessThan,
														   CriteriaOperator.NotLessThanOrEqual,
														   CriteriaOperator.NotStartsWith,
														   CriteriaOperator.StartsWith,
														   CriteriaOperator.IsNull,
														   CriteriaOperator.NotIsNull
														   };
		private static AggregateFunctionType[] _functions = {
																AggregateFunctionType.Avg,
																AggregateFunctionType.Max,
																AggregateFunctionType.Min
															};

		#endregion

		#region Constructors
		/// <summary>
		/// Static field initializers run before this body, so _functions is already set when its
		/// names are copied.
		/// </summary>
		static Criteria()
		{
			int i;

			_separators = GetSeparators();

			_stringFunc = new string[_functions.Length];
			for (i = 0; i < _functions.Length; i++)
			{
				_stringFunc[i] = _functions[i].ToString();
			}
		}
		/// <summary>
		/// Every other constructor chains here, so each instance starts with IsEmpty true and its
		/// own order-by collection.
		/// </summary>
		protected Criteria()
		{
			orderBy = new OrderByCollection(EntityType);
			isEmpty = true;
		}
		protected Criteria(string name) : this()
		{
			this.name = name;
		}
		protected Criteria(Type entityType) : this()
		{
			type = entityType;
		}
		protected Criteria(Type entityType, string name) : this(name)
		{
			type = entityType;
		}
		#endregion

		#region Public Methods

		public static Criteria Parse(Entity entity, IDataStore dataStore, string expression)
		{
			return Parse(entity.GetType(), dataStore, expression);
		}

		public static Criteria Parse(Type entityType, IDataStore dataStore, string expression)
		{
			return ParseRecursive(entityType, dataStore, expression);
		}

		/// <summary>
		/// Merges through the ref argument. A null newCriteria leaves oldCriteria unchanged, and a
		/// null oldCriteria is replaced by newCriteria. Otherwise both become children of a new
		/// Conjunction on the old entity type, joined by op, so repeated calls nest to the left:
		/// ((a AND b) AND c).
		/// </summary>
		public static void Append(ref Criteria oldCriteria, Criteria newCriteria, CriteriaConjunction op)
		{
			if (newCriteria == null)
				return;

			if (oldCriteria == null)
			{
				oldCriteria = newCriteria;
				return;
			}
			// append as a conjunction
			Conjunction conj = new Conjunction(oldCriteria.EntityType, op);
			conj.Add(oldCriteria);
			conj.Add(newCriteria);
			oldCriteria = conj;
		}

		public bool HasOrderBy
		{
			get
			{
				if(orderBy != null && orderBy.Count > 0)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Looks up the table name for EntityType and asks the data store to render each order-by
		/// entry, joining them with ", ". Returns null, not an empty string, when there are no
		/// entries.
		/// </summary>
		public string GetOrderBy(IDataStore dataStore)
		{
			StringBuilder orderByString = new StringBuilder();
			EntityStorageDefn defn = EntityDefnCache.Get(EntityType);
			string tableName = defn.TableName;

			if (orderBy != null && orderBy.Count > 0)
			{
				orderByString.Append(dataStore.GetOrderByString(tableName, orderBy[0]));
				for (int i = 1; i < orderBy.Count; i++)
				{
					orderByString.AppendFormat(", {0}", dataStore.GetOrderByString(tableName, orderBy[i]));
				}
				return orderByString.ToString();
			}
			return null;
		}

		#endregion

		#region Inherited Methods
		/// <summary>
		/// parameterIndex is passed by ref, so a value an implementation advances is seen by the
		/// caller and by the next node it calls.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public abstract string GetCriteriaString(IDataStore dataStore, ref int parameterIndex);
		/// <summary>
		/// joinList comes from the caller and is shared for the whole call; the one-argument
		/// overload below starts it empty.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public abstract string GetJoinString(IDataStore dataStore, ArrayList joinList);
		/// <summary>
		/// Takes the same ref parameterIndex counter as GetCriteriaString.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public abstract void AddParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex);
		public abstract void FillParameters(IDataStore dataStore, IDbCommand command, ref int parameterIndex);
		public abstract Criteria Clone();
		public abstract bool IsJoin { get; internal set; }
		#endregion

		#region Properties

		public Type EntityType
		{
			get { return type; }
			protected set { type = value; }
		}
			
		public Type ParentType 
		{
			get { return parentType; }
			protected set { parentType = value; }
		}
		
		public Type ChildType 
		{
			get { return childType; }
			protected set { childType = value; }
		}
		
		public bool IsEmpty
		{
			get { return isEmpty; }
			protected set { isEmpty = value; }
		}

		public int PageSize
		{
			get { return _pageSize; }
			set { _pageSize = value; }
		}

		public int PageNumber
		{
			get { return _pageNumber; }
			set { _pageNumber = value; }
		}

		public OrderByCollection OrderBy
		{
			get { return orderBy;}
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		#endregion

		#region private Methods
		
		#region ParseMethods
		private static Criteria ParseRecursive(Type entityType, IDataStore dataStore, string expression)
		{
			return ParseRecursive(entityType, dataStore, expression, 0);
		}

		/// <summary>
		/// Works by level: at level 0 the text is split on OR, at level 1 on AND. More than one
		/// chunk becomes a Conjunction, a single chunk moves down a level, and past the last level
		/// the text is parsed as one comparison. An empty expression yields no chunks and returns
		/// null.
		/// </summary>
		private static Criteria ParseRecursive(Type entityType, IDataStore dataStore, string expression, int precedenceIndex)
		{
			Criteria result = null;
			expression = RemoveRedundantNesting(expression);
			
			if (precedenceIndex < _precedence.Length)
			{
				string[] chunks = SplitExpression(expression, _precedence[precedenceIndex]);
				if (chunks.Length > 1)
				{
					result = ParseChunks(entityType, dataStore, chunks, _precedence[precedenceIndex]);
				}
				else if (chunks.Length > 0)
				{
					// The same unsplit text goes to the next conjunction, so "[A] = 1 AND [B] = 2"
					// finds no OR and is split on AND next.
					result = ParseRecursive(entityType, dataStore, expression, ++precedenceIndex);
				}
			}
			else
			{
				result = ParseComparison(entityType, dataStore, expression);
			}

			return result;
		}
		
		/// <summary>
		/// Each chunk is reparsed from level 0, so a parenthesised chunk like "([A] = 1 OR [B] =
		/// 2)" is unwrapped and split on OR again inside the outer AND.
		/// </summary>
		private static Criteria ParseChunks(Type entityType, IDataStore dataStore, string[] chunks, CriteriaConjunction op)
		{
			Conjunction conj = new Conjunction(entityType, op);

			foreach (string chunk in chunks)
			{
				conj.Add(ParseRecursive(entityType, dataStore, chunk));
			}
			return conj;
		}

		/// <summary>
		/// Finds the earliest operator text in the whole expression and parses what lies to its
		/// left and right. Empty text returns null, and a missing operator or an empty side throws
		/// InvalidCriteriaInformationException.
		/// </summary>
		private static Expression ParseComparison(Type entityType, IDataStore dataStore, string expression)
		{
			if (expression.Length == 0) return null;


			// The operator strings are built from the data store passed to this call.
			string[] stringOps = new string[_operators.Length];
			for (int i = 0; i < _operators.Length; i++)
			{
				stringOps[i] = dataStore.ComparisonOperatorToString(_operators[i]);
			}

			int opPos;
			int operatorIndex;
			// On a tie at the same position the longer operator text wins, so a two-character
			// operator is not cut short by a one-character one it begins with.
			opPos = IndexOfAnyString(expression, stringOps, out operatorIndex);
			
			if (opPos < 0) 
			{
				throw new InvalidCriteriaInformationException(expression);
			}

			// left of op
			Argument leftArg = ParseArgument(entityType, expression.Substring(0, opPos));
			
			// the operator
			string stringOp = stringOps[operatorIndex];

			// right of op
			Argument rightArg = ParseArgument(entityType, expression.Substring(opPos + stringOp.Length));
			
			if (leftArg != null && rightArg != null)
			{
				// if the operator is IS, then this should be an IsNullExpression
				if(stringOp == "IS")
				{
					// The right side must still be non-empty for IS, so "[X] IS NULL" parses: NULL
					// is read as a plain string argument and then dropped in favour of the
					// one-argument Expression.
					return new Expression(leftArg, _operators[operatorIndex]);
				}
				// otherwise it is just a normal expression.
				return new Expression(leftArg, _operators[operatorIndex], rightArg);
			}
			throw new InvalidCriteriaInformationException(expression);
		}

		/// <summary>
		/// Repeatedly cuts the next top-level chunk off the front, then drops the conjunction word
		/// that follows it by its length. For example, "a OR b" gives chunk "a", leaving "OR b";
		/// two characters are removed, leaving "b", and the result is ["a", "b"].
		/// </summary>
		private static string[] SplitExpression(string expression, CriteriaConjunction separator)
		{
			string[] retVal;
			ArrayList results = new ArrayList();
			string separatorString = separator.ToString();
			while (expression.Length > 0)
			{
				string chunk = GetNextChunk(expression, separator);
				// Cutting by chunk length relies on the chunk starting at the front of the text;
				// the Trim then exposes the conjunction word.
				expression = expression.Substring(chunk.Length).Trim();
				// remove the conjunction, if there is one
				if (expression.Length >= separatorString.Length)
				{
					// When the remaining text is shorter than the word it is kept whole and
					// returned as the last chunk on the next pass.
					expression = expression.Substring(separatorString.Length).Trim();
				}

				results.Add(chunk);
			}
			retVal = new string[results.Count];
			results.CopyTo(retVal);
			return retVal;
		}

		/// <summary>
		/// Scans for either an opening parenthesis or the separator word padded with spaces. A
		/// parenthesis makes the scan jump past its matching close, so conjunctions inside brackets
		/// never split. Returns the trimmed text before the first top-level separator, or the whole
		/// text when there is none.
		/// </summary>
		private static string GetNextChunk(string expression, CriteriaConjunction separator)
		{
			if (expression.Length == 0)
			{
				return string.Empty;
			}
			
			// Tabs and newlines become spaces so the padded separator also matches across line
			// breaks; each is a one-for-one swap, so lengths still line up with the caller's copy.
			expression = expression.Replace("\t", " ");
			expression = expression.Replace("\n", " ");
			
			// The spaces keep words such as "ORDER" or "[BRAND]" from matching; matching ignores
			// case because IndexOfAnyString upper-cases both sides.
			string sep = string.Format(" {0} ", separator.ToString());

			string[] separators = { "(", sep};

			bool found = false;
			int separatorLength;
			int nextSeparator = 0;
			while (!found)
			{
				int sepPos = IndexOfAnyString(expression, separators, out separatorLength, nextSeparator);
				
				if (sepPos < 0)
				{
					nextSeparator = expression.Length - 1;
					found = true;
				}
				else 
				{
					if (separators[separatorLength] == "(")
					{
						// Resumes just after the matching ")": in "(a OR b) OR c" the scan
						// restarts at index 8, where " OR " is then found.
						nextSeparator = SkipNestedExpression(expression, sepPos);
					}
					else if(separators[separatorLength] == sep)
					{
						// Ends the chunk before the space that opens the separator.
						nextSeparator = sepPos - 1;
						found = true;
					}
				}
			}
			return expression.Substring(0, nextSeparator + 1).Trim();
		}

		/// <summary>
		/// Strips outer parentheses while the "(" at the start closes exactly at the end. "((a))"
		/// becomes "a", but "(a) AND (b)" is left alone because its first group closes early.
		/// </summary>
		private static string RemoveRedundantNesting(string expression)
		{
			bool done = false;
			while (!done)
			{
				if (expression.StartsWith("("))
				{
					int end = SkipNestedExpression(expression, 0);
					if (end == expression.Length)
					{
						expression = expression.Substring(1, expression.Length - 2);
					}
					else 
					{
						done = true;
					}
				}
				else 
				{
					done = true;
				}
			}

			return expression;
		}
		#endregion

		#region Parse Helpers

		/// <summary>
		/// Returns the index just past the ")" that matches the "(" at startIndex, counting depth.
		/// In "(a(b))c" from 0 the depth goes 1, 2, 1, 0, and 6 is returned. A missing close throws
		/// InvalidCriteriaInformationException.
		/// </summary>
		private static int SkipNestedExpression(string expression, int startIndex)
		{
			int foundIndex;
			int nested = 1;

			string[] parens = new string[2] { "(", ")"};

			#region Check starts with bracket
			if (expression.Substring(startIndex, 1) != parens[0])
			{
				throw new ArgumentOutOfRangeException("startIndex", startIndex, 
					string.Format("The character at position 'startIndex' in 'expression' is not a '{0}'", parens[0]));
			}
			#endregion

			startIndex = startIndex + parens[0].Length;
			while (nested > 0)
			{
				int nextOpenParen = IndexOfAnyString(expression, parens, out foundIndex, startIndex);

				if (nextOpenParen < 0)
				{
					throw new InvalidCriteriaInformationException(expression);
				}

				// Each hit moves the start past itself, so the loop stops exactly at the matching
				// close.
				switch (parens[foundIndex])
				{
					case "(": 
						nested++;
						break;
					case ")":
						nested--;
						break;
				}

				startIndex = nextOpenParen + parens[foundIndex].Length;
			}

			return startIndex;
		}

		/// <summary>
		/// Reads one operand. Empty text gives null, a number becomes a double argument, '...' or
		/// "..." becomes a string, #...# a DateTime and [...] a field definition; anything else
		/// becomes a plain string argument.
		/// </summary>
		private static Argument ParseArgument(Type entityType, string expression)
		{
			Argument result = null;

			expression = expression.Trim();
			if (expression.Length > 0)
			{
				double convertedNumber;

				// The number test comes first, so '12' stays a string only because of its quotes.
				// NumberStyles.Any with a null provider accepts the current culture's signs, group
				// separators and currency symbols.
				if (double.TryParse(expression, NumberStyles.Any, null, out convertedNumber))
				{
					result = new Argument(convertedNumber);
				}
				else 
				{
					string firstChar = expression.Substring(0, 1);
					switch (firstChar)
					{
						case "\"" :
						case "'":
							// RemoveQuotes drops one character from each end, assuming the closing
							// quote matches the opening one.
							result = new Argument(RemoveQuotes(expression, firstChar));
							return result;
							
						case "#" :
							// DateTime.Parse throws on text it cannot read, so a bad #...# value
							// fails the whole parse.
							result = new Argument(DateTime.Parse(RemoveQuotes(expression, firstChar)));
							return result;
						case "[":
							EntityStorageDefn entity = EntityDefnCache.Get(entityType);
							// For a bracket the last character is dropped as if it were "]", so
							// "[Name]" becomes "Name".
							string fieldName = RemoveQuotes(expression, firstChar);
							// A dotted name is read as ChildName.FieldName only when the entity
							// has children; otherwise the whole name, dot included, is looked up
							// as a field.
							if(entity.HasChildren && fieldName.IndexOf(".") > -1)
							{
								string[] fieldParts = fieldName.Split(new char[] {'.'});
								// Only one level is accepted, so "A.B.C" throws.
								if(fieldParts.Length != 2)
								{
									throw new InvalidCriteriaInformationException(string.Format("Field {0} not found on Entity {1}.", fieldName, entityType.Name));
								}

								string aggregateChild = fieldParts[0];
								fieldName = fieldParts[1];
								
								// Single child entities are tried before child collections of the
								// same name.
								ChildEntityDefn child = entity.ChildEntityDefns[aggregateChild];
								if(child != null)
								{
									EntityStorageDefn reference = EntityDefnCache.Get(child.ChildType);
									FieldDefn fieldDefn = reference.FieldDefns[fieldName];
									if(fieldDefn == null)
									{
										// A name missing from the child's fields falls back to the
										// key fields of the parent entity, not of the child.
										fieldDefn = entity.KeyDefns[fieldName];
									}
									if(fieldDefn == null)
									{
										throw new InvalidCriteriaInformationException(string.Format("Field {0} not fount on Entity {1}.", fieldName, entityType.Name));
									}
									result = new Argument(fieldDefn);
								}
								else
								{
									ChildCollectionDefn children = entity.ChildCollectionDefns[aggregateChild];
									if(children == null)
									{
										throw new InvalidCriteriaInformationException(string.Format("Field {0} not fount on Entity {1}.", fieldName, entityType.Name));
									}
									EntityStorageDefn childDefn = EntityDefnCache.Get(children.ChildType);

									FieldDefn field = childDefn.FieldDefns[fieldName];
									if(field == null)
									{
										field = entity.KeyDefns[fieldName];
									}
									if(field == null)
									{
										throw new InvalidCriteriaInformationException(string.Format("Field {0} not fount on Entity {1}.", fieldName, entityType.Name));
									}
									result = new Argument(field);
								}
							}
							else
							{
								// Plain names are looked up among the entity's fields first, then
								// among its keys.
								FieldDefn field = entity.FieldDefns[fieldName];
								if(field == null)
								{
									field = entity.KeyDefns[fieldName];
								}
								if( field == null)
								{
									throw new InvalidCriteriaInformationException(string.Format("Field {0} not found on Entity {1}", fieldName, entityType.Name));
								}
								result = new Argument(field);
							}
							return result;
					}
					// Reached for text that is not a number and starts with none of the recognised
					// marks, such as NULL after IS.
					result = new Argument(expression);
				}
			}
			return result;
		}

		/// <summary>
		/// Same rules as ParseArgument without field lookup, returning the raw value: a double, a
		/// string with its quotes removed, a DateTime, the text itself, or null for empty text.
		/// </summary>
		protected static object ParseValue(string expression)
		{
			expression = expression.Trim();

			object result = null;
			if (expression.Length > 0)
			{
				double convertedNumber;

				if (double.TryParse(expression, NumberStyles.Any, null, out convertedNumber))
				{
					result = convertedNumber;
				}
				else 
				{
					string firstChar = expression.Substring(0, 1);
					switch (firstChar)
					{
						case "\"" :
						case "'":
							result = RemoveQuotes(expression, firstChar);
							return result;
							
						case "#" :
							result = DateTime.Parse(RemoveQuotes(expression, firstChar));
							return result;
					}
					result = expression;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Returns quietly when childType is the type of any child entity or child collection of
		/// parentType, and throws InvalidCriteriaTypeException otherwise.
		/// </summary>
		private void CheckChildEntity(Type parentType, Type childType)
		{
			EntityStorageDefn parentDefn = EntityDefnCache.Get(parentType);

			// Try ChildEntities first.
			foreach (ChildEntityDefn child in parentDefn.ChildEntityDefns)
			{
				if (child.ChildType == childType)
				{
					return;
				}
			}

			// Now try ChildCollections
			foreach (ChildCollectionDefn child in parentDefn.ChildCollectionDefns)
			{
				if (child.ChildType == childType)
				{
					return;
				}
			}
			throw new InvalidCriteriaTypeException(parentType.Name, childType.Name);
		}
		
		/// <summary>
		/// Cuts quote.Length characters from both ends; text shorter than two quotes makes
		/// Substring throw.
		/// </summary>
		private static string RemoveQuotes(string expression, string quote)
		{
			return expression.Substring(quote.Length, expression.Length - (quote.Length * 2));
		}
		
		/// <summary>
		/// Conjunction names come first, then the parentheses: "And", "Or", "(", ")".
		/// </summary>
		private static string[] GetSeparators()
		{
			string[] parens = new string[2] { "(", ")"};
			string[] results = new string[_conjunctions.Length + parens.Length];
			int index = 0;

			for (int i = 0; i < _conjunctions.Length; i++)
			{
				results[index++] = _conjunctions[i].ToString();
			}
			for (int i = 0; i < parens.Length; i++)
			{
				results[index++] = parens[i];
			}
			return results;
		}
		#endregion

		#endregion



		#region Internal Methods
		/// <summary>
		/// Combines type names so a criteria reached through a child or parent relation differs
		/// from one on the plain type; child Order over Customer gives "OrderCustomer".
		/// </summary>
		internal string Key
		{
			get
			{
				if (childType != null)
					return childType.Name + type.Name;
				else if (parentType != null)
					return parentType.Name + type.Name;
				else
					return type.Name;
			}
		}

		internal void SetEntityType(System.Type type)
		{
			this.type = type;
		}

		internal void SetParentType(System.Type type)
		{
			this.parentType = type;
			if (type != parentType)
				IsJoin = true;
		}

		#region IndexOfAnyString helpers
		/// <summary>
		/// Wraps IndexOfAnyString from position 0 and discards the matched index.
		/// </summary>
		internal static bool AnyStringFound(string value, string[] array)
		{
			int pos = 0;
			if (-1 == IndexOfAnyString(value, array, out pos, 0))
			{
				return false;
			}
			return true;
		}

		internal static int IndexOfAnyString(string value, string[] array, out int indexFound)
		{
			return IndexOfAnyString(value, array, out indexFound, 0);
		}

		/// <summary>
		/// Finds the earliest position, from startIndex, of any string in array, ignoring case by
		/// upper-casing both sides. indexFound is set to the winning entry, and both results are -1
		/// when nothing matches.
		/// </summary>
		internal static int IndexOfAnyString(string value, string[] array, out int indexFound, int startIndex)
		{
			indexFound = -1;
			int lowestIndex = int.MaxValue;

			for (int i = 0; i < array.Length; i++)
			{
				int pos = value.ToUpper().IndexOf(array[i].ToUpper(), startIndex);
				if (pos >= 0)
				{
					// The tie branch can only run after a match has set indexFound, since no
					// position equals int.MaxValue; on a tie the longer string wins.
					if (pos < lowestIndex || 
						(pos == lowestIndex && 
						array[i].Length > array[indexFound].Length))
					{
						indexFound = i;
						lowestIndex = pos;
					}
				}
			}
			if (indexFound >= 0)
			{
				return lowestIndex;
			}
			return -1;
		}
		#endregion
		#endregion

		/// <summary>
		/// Returns a string containing the sql fragment for the table join required for this criteria.
		/// </summary>
		/// <param name="dataStore">The datastore that contains the sql fragment for the table join.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public string GetJoinString(IDataStore dataStore)
		{
			// Starts the shared join list empty for a top-level call.
			return GetJoinString(dataStore, new ArrayList());
		}
		#region ICloneable Members

		/// <summary>
		/// Forwards to the typed abstract Clone, so ICloneable callers get the subclass's copy.
		/// </summary>
		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
