/*
 * Declares the data shapes of the zone server's refresh exchange, along with the answers to
 * register, authenticate and upload. RefreshFlags selects which parts the zone returns, and
 * RefreshResponse holds those parts in lowercase public fields that nest the per-item classes
 * below. Several fields have initializers, so an object built without setting them still carries
 * usable defaults.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent;
using Galdezo.Agent.BLL;
using Galdezo.API.Server.V2.Common;

namespace Galdezo.API.Server.V2.Agent
{
	/// <summary>What a refresh call asks the zone server for (one bit per part of the answer).</summary>
	[Flags]
	public enum RefreshFlags
	{
		NONE = 0,
		/// <summary>
		/// Each value is a separate bit, so parts combine with |: PACKAGES | DEPLOYMENTS | SETTINGS
		/// is 0x7, and HasFlag tests for a single part.
		/// </summary>
		PACKAGES = 0x1,
		DEPLOYMENTS = 0x2,
		SETTINGS = 0x4,
		CONTENT_SERVERS = 0x40,
		CONTEXTS = 0x80,
		WORKSPACE_ITEMS = 0x100,
		TEAMS = 0x200,
		VARIABLES = 0x800,
		CREDENTIALS = 0x1000,
		ICONS = 0x2000,
		USER_SETTINGS = 0x4000,
		RELOAD_STATUS = 0x10000,
		DEVICE = 0x40000,
		EVENTS = 0x80000
	}

	/// <summary>The zone's answer to one refresh: every part the flags asked for (null when not asked).</summary>
	public class RefreshResponse
	{
		public Guid zoneId;
		public string zoneName;
		public DateTime contactedAt;
		public List<Package3> packages;
		public List<RefreshDeploymentResponse> deployments;
		public List<RefreshSetting> settings;
		public List<RefreshContextResponse> contexts;
		public Guid? context;
		public List<RefreshContentServerResponse> contentServers;
		public string contentAuthString;
		public List<RefreshWorkspaceItemResponse> workspaceItems;
		public List<ResponseUserTeam> teams;
		public VariableSet variables;
		public List<RefreshCredentialResponse> credentials;
	}

	public class RefreshSetting
	{
		public string id;
		public object value;
	}

	public class RefreshContextResponse
	{
		public Guid id;
		public string name;
	}

	public class RefreshContentServerResponse
	{
		public string location;
		public ContentServerAuthMethod authMethod;
		public int priority;
	}

	public class RefreshCredentialResponse
	{
		public Guid credentialId;
		public CredentialType type;
		public bool requireUsername;
		public string name;
		public string username;
		public string customUsername;
		public string password;
	}

	public class RefreshDeploymentResponse
	{
		public Guid packageId;
		public string name;
		public PackageStage stage;
		public string description;
		/// <summary>
		/// The default is true, so a deployment built without an enabled value counts as enabled.
		/// </summary>
		public bool enabled = true;
	}

	public class RefreshWorkspaceItemSource
	{
		public Guid id;
		public EntityType type;
	}

	public class RefreshWorkspaceItemResponse
	{
		public Guid id;
		public string shortcutId;
		public string name;
		public string altName;
		public string excerpt;
		public string description;
		public string type;
		public Guid? icon;
		public RefreshPackageIconsResponse icons;
		/// <summary>
		/// rating, snapshot, source, tags and categories start as empty objects or lists, so they
		/// are non-null on an item built without them; icon and icons have no initializer and can
		/// be null.
		/// </summary>
		public RefreshWorkspaceItemRatingResponse rating = new RefreshWorkspaceItemRatingResponse();
		public RefreshWorkspaceItemSnapshotResponse snapshot = new RefreshWorkspaceItemSnapshotResponse();
		public RefreshWorkspaceItemSource source = new RefreshWorkspaceItemSource();
		public List<RefreshTagResponse> tags = new List<RefreshTagResponse>();
		public List<RefreshCategoryResponse> categories = new List<RefreshCategoryResponse>();
		public int state;
		public bool web;
		public bool offline;
		/// <summary>
		/// position is nullable, so an absent position stays distinct from position 0; lastLaunch
		/// is likewise nullable.
		/// </summary>
		public int? position;
		/// <summary>
		/// The @ prefix lets the C# keyword new serve as the field name.
		/// </summary>
		public bool @new;
		public int launchCount;
		public DateTime? lastLaunch;
		public bool autoLaunch;
		public bool favorite;
		public bool featured;
		public DateTime createdAt;
		public bool renamable;
		public bool autoLaunchable;
		public bool favorable;
		public bool editable;
		public bool updatable;
		public bool removable;
	}

	public class RefreshWorkspaceItemRatingResponse
	{
		/// <summary>
		/// total is a plain byte (0–255), while personal is nullable, so the absence of a personal
		/// rating differs from a rating of 0.
		/// </summary>
		public byte total;
		public byte? personal;
	}

	public class RefreshWorkspaceItemSnapshotResponse
	{
		public Guid id;
		public string name;
		public PackageStage stage;
		public DateTime createdAt;
		public int version;
	}

	public class RefreshPackageIconsResponse
	{
		/// <summary>
		/// workspace defaults to true, while desktop, startMenu and taskBar default to false.
		/// </summary>
		public bool workspace = true;
		public bool desktop;
		public bool startMenu;
		public bool taskBar;

		public RefreshPackageIconsResponse()
		{
		}
	}

	public class RefreshCategoryResponse
	{
		public Guid id;
		public Guid icon;
		public string color;
		public string name;
		public string description;
		public bool allowRating;
		public bool required;
	}

	public class RefreshTagResponse
	{
		public Guid id;
		public Guid icon;
		public string color;
		public string name;
		public string description;
		public bool allowRating;
		public bool required;
	}

	public class ResponseUserTeam
	{
		public Guid id;
		public Guid icon;
		public string name;
		public string description;
		public bool updatable;
		public bool removable;
	}

	/// <summary>Answer of agent/register and agent/authenticate.</summary>
	public class RegisterResponse
	{
		public Guid deviceId;
		public string deviceSecret;
		public Guid zoneId;
		public Guid deviceKeyId;
		public string deviceKey;
		public string token;
	}

	/// <summary>Answer of content/upload.</summary>
	public class UploadResponse
	{
		public Guid id;
		/// <summary>
		/// size is a long, so content larger than 2 GB fits.
		/// </summary>
		public long size;
		public string hash;
	}
}
