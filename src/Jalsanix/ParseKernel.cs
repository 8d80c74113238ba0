/*
 * Kernel call that parses its text argument with the vocabulary and records the event object on
 * the kernel. An unmatched word or a syntax failure makes it return false, claim the event and
 * send wordFail or syntaxFail to the game object class; otherwise it returns true. After such a
 * send the state moves to Call, where a later Continue only finishes.
 */
using System.Collections.Generic;

namespace Jalsanix {
	class ParseKernel : CallKInstructionStateFrame {
		private string text;
		private Accessor eventObj;
		private enum ParseState {
			Begin,
			Call,
		}
		private ParseState parseState;

		protected override void _Initialize() {
			parseState = ParseState.Begin;

			text = interpreter.ReadString(GetArg(0));
			interpreter.Kernel.parseEventObj = GetArg(1);
			eventObj = new Accessor(interpreter.Kernel.parseEventObj, interpreter.ClassHelper);
		}

		public override StepResult Continue() {
			StepResult stepResult = StepResult.Done;
			switch(parseState) {
				case ParseState.Begin:
					

					List<string> unmatchedWords;
					bool foundSyntaxFail;
					interpreter.Vocabulary.Parse(interpreter.VocabAutocomplete, text, out unmatchedWords, out foundSyntaxFail);

					if(unmatchedWords.Count > 0) {
						returnValue = Reg.False;
						parseState = ParseState.Call;

						ushort wordFailSelector;
						if(!interpreter.Selectors.GetNumber("wordFail", out wordFailSelector)) {
							throw new System.InvalidOperationException("Can't find wordFail selector");
						}

						// The first unmatched word is written at the stack pointer, which is then
						// raised past it so the pushed send arguments don't overwrite it.
						interpreter.WriteString(context.StackPtr, unmatchedWords[0]);
						// Length plus the terminator, rounded up to even: a 4-letter word takes 5
						// bytes, padded to 6.
						ushort wordLength = (ushort)(unmatchedWords[0].Length + 1);
						// make the text aligned on 2.
						if(wordLength % 2 == 1) {
							++wordLength;
						}

						Reg wordPtr = context.StackPtr; // Save because the send will move this.
						context.StackPtr += wordLength;

						// wordFail with one argument, the word's address; the byte count passed to
						// DoSend covers these three pushed values.
						context.Push(Reg.MakeImmediate(wordFailSelector));
						context.Push(Reg.MakeImmediate(1));
						context.Push(wordPtr);

						Reg objectAddressForMethods = interpreter.GetGameObjectClassAddress();
						stepResult = Instruction.DoSend(interpreter, objectAddressForMethods, sizeof(ushort) * 3, objectAddressForMethods);

						context.StackPtr -= wordLength;
						eventObj.claimed = 1;
					} else if(foundSyntaxFail) {
						returnValue = Reg.False;
						parseState = ParseState.Call;

						ushort syntaxFailSelector;
						if(!interpreter.Selectors.GetNumber("syntaxFail", out syntaxFailSelector)) {
							throw new System.InvalidOperationException("Can't find syntaxFail selector");
						}

						context.Push(Reg.MakeImmediate(syntaxFailSelector));
						// syntaxFail takes no arguments, so only the selector and a zero count are
						// pushed.
						context.Push(Reg.MakeImmediate(0));

						Reg objectAddressForMethods = interpreter.GetGameObjectClassAddress();
						stepResult = Instruction.DoSend(interpreter, objectAddressForMethods, sizeof(ushort) * 2, objectAddressForMethods);
						eventObj.claimed = 1;
					} else {
						returnValue = Reg.True;
					}

					break;
				case ParseState.Call:
					// Stay quiet and let the caller gracefully chug along, putting the results of subcall in Acc.
					stepResult = StepResult.Done;
					break;
			}

			return stepResult;
		}
	}
}
