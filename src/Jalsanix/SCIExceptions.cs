/*
 * Defines the interpreter's exception types. ExtraInfo gives a handler a readable detail string,
 * empty by default, which SelectorNotFound fills with the selector and the class chain.
 */
using System;

namespace Jalsanix {
	abstract class SCIException : System.Exception {
		public virtual string ExtraInfo(Interpreter interpreter) {
			return string.Empty;
		}
	}

	class RestartGameException : SCIException {
	}

	class RestoreGameException : SCIException {
	}

	class SCIOperationCancelledException : SCIException {
	}

	class SelectorNotFound : SCIException {
		public UInt16 Selector { get; set; }
		public Reg ClassAddress { get; set; }

		public SelectorNotFound(UInt16 selector, Reg classAddress) {
			this.Selector = selector;
			this.ClassAddress = classAddress;
		}

		/// <summary>
		/// Builds text such as "Can't find x on Class-Super-SuperSuper", walking up to BaseObject.
		/// A selector index past the string table prints as its number, and a name lookup that
		/// throws appends ???? and ends the walk.
		/// </summary>
		public override string ExtraInfo(Interpreter interpreter) {
			string selectorStr = Selector < interpreter.Selectors.Strings.Count
				? interpreter.Selectors.Strings[(int)Selector]
				: Selector.ToString();
			string result = "Can't find " + selectorStr + " on " + interpreter.ClassHelper.GetName(ClassAddress);
			var superClass = interpreter.GetSuperClassAddress(ClassAddress);
			while (superClass != ClassHelper.BaseObject) {
				try {
					result += "-" + interpreter.ClassHelper.GetName(superClass);
				} catch (Exception) {
					result += "????";
					break;
				}
				superClass = interpreter.ClassHelper.GetSuperClassAddress(superClass);
			}
			return result;
		}
	}
}
