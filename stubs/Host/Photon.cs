// Stand-in for Photon PUN (PhotonView, PunRPC, RpcTarget, PhotonMessageInfo, PhotonNetwork, Player)
// so the mod builds and runs here; not the real PUN. There is no network: one process plays one
// client. Single player by default; a host sets InRoom, LocalPlayer and MasterClient to play a
// client of a room. RPCs meant for this client run here by method name; every RPC sent is recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
	public class Player
	{
		public int ActorNumber { get; }
		public Player(int actorNumber) { ActorNumber = actorNumber; }
	}
}

namespace Photon.Pun
{
	using Photon.Realtime;

	[AttributeUsage(AttributeTargets.Method)]
	public class PunRPC : Attribute { }

	public enum RpcTarget { All, Others, MasterClient }

	public struct PhotonMessageInfo
	{
		public Player Sender { get; }
		public PhotonMessageInfo(Player sender) { Sender = sender; }
	}

	public static class PhotonNetwork
	{
		public static bool InRoom;
		public static Player LocalPlayer = new Player(1);
		public static Player MasterClient = LocalPlayer;
		public static bool IsMasterClient => MasterClient != null && LocalPlayer.ActorNumber == MasterClient.ActorNumber;
		// Every RPC sent: from which view, the method, to whom (an RpcTarget or a Player), its arguments.
		public static readonly List<(PhotonView view, string method, object target, object[] parameters)> Sent =
			new List<(PhotonView, string, object, object[])>();
	}

	public class PhotonView : MonoBehaviour
	{
		static int nextViewId;
		public int ViewID { get; set; } = ++nextViewId;
		public Player Owner;
		public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
		List<MonoBehaviour> rpcTargets;

		public void RefreshRpcMonoBehaviourCache() => rpcTargets = gameObject.Components.OfType<MonoBehaviour>().ToList();

		public void RPC(string methodName, RpcTarget target, params object[] parameters)
		{
			PhotonNetwork.Sent.Add((this, methodName, target, parameters));
			if (target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient))
				Run(methodName, parameters);
		}

		public void RPC(string methodName, Player targetPlayer, params object[] parameters)
		{
			PhotonNetwork.Sent.Add((this, methodName, targetPlayer, parameters));
			if (targetPlayer.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber)
				Run(methodName, parameters);
		}

		// Runs the [PunRPC] methods of that name on this view's object, from this client.
		void Run(string methodName, object[] parameters)
		{
			if (rpcTargets == null) RefreshRpcMonoBehaviourCache();
			foreach (var target in rpcTargets)
			{
				var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (!target || method == null || method.GetCustomAttribute<PunRPC>() == null) continue;
				var wanted = method.GetParameters();
				var args = parameters.ToList();
				if (wanted.Length == args.Count + 1 && wanted[args.Count].ParameterType == typeof(PhotonMessageInfo))
					args.Add(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
				method.Invoke(target, args.ToArray());
			}
		}
	}
}
