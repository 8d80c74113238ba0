using UnityEngine;

namespace Jalsanix
{
	/// <summary>
	/// Move through a slope.
	/// </summary>
	class DoBresenKernel : CallKInstructionStateFrame
	{
		private enum DoBresenState
		{
			Begin,
			PostCall,
			Done
		}

		DoBresenState bresenState;
		private int orig_b_di, orig_b_i1, orig_b_i2;
		private int orig_client_x, orig_client_y;
		private int b_moveCnt, b_di, b_i1, b_i2;
		private int client_x, client_y;
		private int xDest, yDest;
		private int originalMoveCnt;
		Accessor mover;
		Accessor client;

		public DoBresenKernel()
		{

		}

		protected override void _Initialize()
		{
			bresenState = DoBresenState.Begin;
			mover = new Accessor(GetArg(0), interpreter.ClassHelper);
			client = new Accessor(mover.client, interpreter.ClassHelper);
			// Steps are counted up to the client's moveSpeed; only when the count goes past it is
			// a move done.
			int clientMoveSpeed = client.moveSpeed;
			// b_moveCnt is the loop index through a bresen subcycle
			b_moveCnt = mover.b_moveCnt;
			// remember that to recover it for mover when the client can't be moved
			originalMoveCnt = b_moveCnt;
			// increase it, checking if we are done
			b_moveCnt++;
			if (clientMoveSpeed < b_moveCnt)
			{
				bresenState = DoBresenState.Begin;
			}
			else
			{
				bresenState = DoBresenState.Done;
			}
		}

		public override StepResult Continue()
		{
			switch (bresenState)
			{
				case DoBresenState.Begin:
					{
						// The counter starts again from zero whenever a move is attempted.
						b_moveCnt = 0;
						b_di = mover.b_di;
						b_i1 = mover.b_i1;
						b_i2 = mover.b_i2;
						// remember that to recover them for mover when the client can't be moved in this subcycle
						orig_b_di = b_di;
						orig_b_i1 = b_i1;
						orig_b_i2 = b_i2;
						int dx = mover.DeltaX;
						int dy = mover.DeltaY;
						// Move the client actor, checking if we are done in the meanwhile
						client_x = client.PosX;
						client_y = client.PosY;
						// remember that to recover them for the client when it can't be moved
						orig_client_x = client_x;
						orig_client_y = client_y;
						xDest = mover.PosX;
						yDest = mover.PosY;
						int b_incr = mover.b_incr;
						bool xAxis = (mover.b_xAxis == 1);
						// In SCI1 and later, xLast and yLast hold the position before this step.
						if (SCIHelper.Version >= SCIVersion.SCI1)
						{
							mover.xLast = client_x;
							mover.yLast = client_y;
						}
						// check if this is going to be the last move
						bool lastMove = false;
						if (SCIHelper.Version >= SCIVersion.SCI1)
						{
							if (xAxis && (System.Math.Abs(xDest - client_x) <= System.Math.Abs(dx)))
								lastMove = true;
							else if (!xAxis && (System.Math.Abs(yDest - client_y) <= System.Math.Abs(dy)))
								lastMove = true;
						}
						else if (xAxis && (System.Math.Abs(xDest - client_x) < System.Math.Abs(dx)))
							lastMove = true;
						else if (!xAxis && (System.Math.Abs(yDest - client_y) < System.Math.Abs(dy)))
							lastMove = true;
						if (lastMove)
						{
							// The last move snaps to the destination so the actor never
							// overshoots.
							client_x = xDest;
							client_y = yDest;
						}
						else
						{
							client_x += dx;
							client_y += dy;
							// Bresenham error term: while it is negative only the main axis moves;
							// otherwise the minor axis also moves by b_incr.
							if (b_di < 0)
							{
								b_di += b_i1;
							}
							else
							{
								b_di += b_i2;
								if (xAxis)
								{
									client_y += b_incr;
								}
								else
								{
									client_x += b_incr;
								}
							}
						}
						// The position is set before canBeHere, which checks the new spot.
						client.PosX = client_x;
						client.PosY = client_y;
						// Invoke client canBeHere
						ushort canBeHereSelector = 0;
						if (!interpreter.Selectors.GetNumber("canBeHere", out canBeHereSelector))
							throw new System.InvalidOperationException("Can't find canBeHere selector");
						context.Push(Reg.MakeImmediate(canBeHereSelector));
						context.Push(Reg.MakeImmediate(0));
						// Sends canBeHere with no arguments; 4 bytes are the two pushed words.
						StepResult result = Instruction.DoSend(interpreter, client.HeapPtr, 4, client.HeapPtr);
						if (result == StepResult.Yield)
						{
							bresenState = DoBresenState.PostCall;
							return StepResult.Yield;
						}
					}
					goto case DoBresenState.PostCall;
				case DoBresenState.PostCall:
					Reg ret = context.Acc;
					// if the move is blocked, recover initial values; notify the mover
					if (ret == Reg.Null)
					{
						client.PosX = orig_client_x;
						client.PosY = orig_client_y;
						b_i1 = orig_b_i1;
						b_i2 = orig_b_i2;
						b_di = orig_b_di;
						client.signal |= SignalBits.HitObstacle;
						b_moveCnt = originalMoveCnt;
					}
					// Store modified var-selectors
					mover.b_i1 = b_i1;
					mover.b_i2 = b_i2;
					mover.b_di = b_di;
					if (SCIHelper.Version >= SCIVersion.SCI1)
					{
						// Client is done with this move
						if (client_x == xDest && client_y == yDest)
						{
							Debug.Log("Need to invoke moveDone");
						}
					}
					break;
				case DoBresenState.Done:
					break;
				default:
					return StepResult.None;
			}

			// Stored in every state, including when no move was due this cycle.
			mover.b_moveCnt = (ushort)b_moveCnt;
			return StepResult.Done;
		}
	}
}
