using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.GameUtils {
	/// <summary>
	/// Tracks a position along a polyline as the start node of the current segment plus the
	/// distance travelled into that segment.
	/// </summary>
	public class Path {
		
		private int currentIndex;
		private float distanceAlongCurrentNodePair;
		
		private List<Vector2> pathNodes = new List<Vector2>();
		
		public bool Complete;
		public Action OnComplete;
		
		public Path() {
		
		}

		public void MovePath(Vector2 offset) {
			for(var i = 0; i < pathNodes.Count; i++) {
				pathNodes[i] += offset;
			}
		}
		
		/// <summary>
		/// Appending a node reopens a path that had completed.
		/// </summary>
		public void AddNode(Vector2 node) {
			pathNodes.Add(node);
			Complete = false;
		}

		/// <summary>
		/// A path abandoned before its end still fires OnComplete, once, before its nodes go.
		/// </summary>
		public void Clear() {
			if(HasPath && !Complete) {
				CallOnComplete();
			}
			pathNodes.Clear();
			distanceAlongCurrentNodePair = 0;
			currentIndex = 0;
			Complete = false;
		}
		
		/// <summary>
		/// Keeps the nodes. OnComplete was cleared when it fired, so a path reset after finishing
		/// stays silent unless a new one is assigned.
		/// </summary>
		public void ResetPosition() {
			distanceAlongCurrentNodePair = 0;
			currentIndex = 0;
			Complete = false;
		}
		
		public float PercentAlongPath {
			get {
		        float distanceAlongPathCovered = 0;
		        float remainingDistanceAlongPath = 0;
		        for (int i = 0; i < this.pathNodes.Count - 1; i++)
		        {
		            // Movement of each individual segment
		            var displacementNeeded = pathNodes[i + 1] - pathNodes[i];
		            Vector2 distance = displacementNeeded;

		            //add to the total distance
		            distanceAlongPathCovered += distance.magnitude;

		            if (i < currentIndex)
		            {
		                remainingDistanceAlongPath += distance.magnitude;
		            }
		            else if (currentIndex == i)
		            {
		                remainingDistanceAlongPath += distanceAlongCurrentNodePair;
		            }
		        }
				return remainingDistanceAlongPath / distanceAlongPathCovered;
			}
			// Moves forward by value times the total length, counted from the current position.
			set {
				float distanceAlongPathCovered = 0;
		        for (int i = 0; i < this.pathNodes.Count - 1; i++)
		        {
		            // Movement of each individual segment
		            var displacementNeeded = pathNodes[i + 1] - pathNodes[i];
		            Vector2 distance = displacementNeeded;

		            //add to the total distance
		            distanceAlongPathCovered += distance.magnitude;
		        }
				Move(distanceAlongPathCovered * value);
			}
		}

		/// <summary>
		/// Advances by distance and returns the new point. A zero or negative distance moves
		/// nothing.
		/// </summary>
		public Vector2 Move(float distance)
		{
			Vector2 retVal = new Vector2();
			if (pathNodes.Count == 1)
			{
				retVal = pathNodes[0];
			}
			if (pathNodes.Count > 1 && currentIndex < pathNodes.Count - 1)
			{
				var currentPathNode = pathNodes[currentIndex];
				var nextPathNode = pathNodes[currentIndex + 1];
				var cDisplace = nextPathNode - currentPathNode;

				// The current point is computed first, so a call that does not move still reports
				// where the path stands.
				retVal = currentPathNode + cDisplace.normalized * distanceAlongCurrentNodePair;
			}
			while (distance > 0)
			{
				// Any distance left over past the last node is discarded. An empty path returns
				// the zero vector.
				if (currentIndex >= (pathNodes.Count - 1))
				{
					Complete = true;
					CallOnComplete();
					return pathNodes.Count > 0 ? pathNodes[currentIndex] : new Vector2(0,0); //already at the last node in the path
				}
	            var previousPathNode = pathNodes[currentIndex];
	            var currentPathNode = pathNodes[currentIndex + 1];

	            var displacementNeeded =  currentPathNode - previousPathNode;

	            Vector2 distanceToNextNodePair = displacementNeeded;

				float distanceUntilNextNode = distanceToNextNodePair.magnitude - distanceAlongCurrentNodePair;
				// For example, on a segment of length 10 at 4, a move of 3 lands at 7. A move of 8
				// uses up 6, then carries 2 into the next segment.
				if (distanceUntilNextNode > distance)
				{
					// if the remaining distance would bring us between the current node pair, then calculate the position
					//and assign it and subtract the values
					retVal = previousPathNode + distanceToNextNodePair * ((distanceAlongCurrentNodePair + distance) / distanceToNextNodePair.magnitude);
					//set the running total of how far we've gone along this node pair
					distanceAlongCurrentNodePair += distance;
					//set the distance to 0
					distance = 0;
				}
				else
				{
					//we're not between the node pair, we've stepped beyond, so we have to set the distance to
					//subtract the distance we've already covered
					distance -= distanceUntilNextNode;
					//reset the distance along current node to 0, since we're going to another node pair
					distanceAlongCurrentNodePair = 0;
					//move to the next node pairing in our path
					currentIndex += 1;
					retVal = currentPathNode;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// OnComplete is cleared before it runs, so a callback that calls Clear or Move cannot fire
		/// the same handler again.
		/// </summary>
		private void CallOnComplete() {
			var onComplete = OnComplete;
			OnComplete = null;
			if(onComplete != null) {
				onComplete();
			}
		}

		public bool HasPath {
			get {
				return pathNodes.Count > 0;
			}
		}
		
		/// <summary>
		/// Walks copies of the index and distance, so looking ahead neither moves the path nor
		/// fires OnComplete.
		/// </summary>
		public Vector2 GetPositionIn(float distance) {
			Vector2 retVal = pathNodes.Count == 0 ? new Vector2() : currentIndex < pathNodes.Count - 1
				? pathNodes[currentIndex] + (pathNodes[currentIndex + 1] - pathNodes[currentIndex]).normalized * distanceAlongCurrentNodePair
				: pathNodes[currentIndex];
			int curIndex = currentIndex;
			float curDistance = distanceAlongCurrentNodePair;
			while (distance > 0)
			{
				if (curIndex >= (pathNodes.Count - 1))
				{
					return pathNodes.Count > 0 ? pathNodes[curIndex] : new Vector2(0, 0); //already at the last node in the path
				}
	            var previousPathNode = pathNodes[curIndex];
	            var currentPathNode = pathNodes[curIndex + 1];

	            var displacementNeeded =  currentPathNode - previousPathNode;

	            Vector2 distanceToNextNodePair = displacementNeeded;

				float distanceUntilNextNode = distanceToNextNodePair.magnitude - curDistance;
				if (distanceUntilNextNode > distance)
				{
					// if the remaining distance would bring us between the current node pair, then calculate the position
					//and assign it and subtract the values
					retVal = previousPathNode + distanceToNextNodePair * ((curDistance + distance) / distanceToNextNodePair.magnitude);
					//set the running total of how far we've gone along this node pair
					curDistance += distance;
					//set the distance to 0
					distance = 0;
				}
				else
				{
					//we're not between the node pair, we've stepped beyond, so we have to set the distance to
					//subtract the distance we've already covered
					distance -= distanceUntilNextNode;
					//reset the distance along current node to 0, since we're going to another node pair
					curDistance = 0;
					//move to the next node pairing in our path
					curIndex += 1;
					retVal = currentPathNode;
				}
			}
			return retVal;
		}
	}
}
