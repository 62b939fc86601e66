/*
 * Manages filter entities by overriding the base entity manager's hooks for loading, permission
 * checks, cloning, cleanup and validation. GetById gives a filter that has an Azure AD client id
 * but no secret an encrypted token built from the matching stored app registration. Names are
 * trimmed, must be non-empty and unique ignoring case, and clones get a numbered "Copy" suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Manager
{
  [Serializable]
  public class FilterManager : EntityManager<Filter>, IFilterManager
  {
    private readonly IRoleManager _roleManager;
    private readonly IKeyValueManager _keyValueManager;

    public FilterManager(ILogManager logManager, IRoleManager roleManager, IProuDatabaseManager prouDatabaseManager, IKeyValueManager keyValueManager) : base(logManager, prouDatabaseManager)
    {
      _roleManager = roleManager;
      _keyValueManager = keyValueManager;
    }

    /// <summary>
    /// The encrypted JSON holds tenant id, client id, secret and cloud type of the registration
    /// whose ClientId matches ignoring case. It is set on the returned object only, not saved.
    /// Without settings or a match, the secret stays empty.
    /// </summary>
    public override Filter GetById(string userId, string id)
    {
      Filter filter = ProuDatabaseManager.GetById<Filter>(id);

      if (filter == null) { return null; }

      if (filter.ClientId.IsNotEmpty() && filter.ClientSecret.IsEmpty())
      {
        AzureADSettings azureADSettings = _keyValueManager.GetByKey<AzureADSettings>(userId, "azure-ad-settings", false);
        if (azureADSettings != null && azureADSettings.AppRegistrations != null && azureADSettings.AppRegistrations.Any())
        {
          var appRegToUse = azureADSettings.AppRegistrations.Where(x => x.ClientId.Equals(filter.ClientId, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
          if (appRegToUse != null)
          {
            var tokenObject = new
            {
              appRegToUse.TenantId, 
              appRegToUse.ClientId,
              appRegToUse.ClientSecret,
              appRegToUse.CloudType
            };
            filter.ClientSecret = GARRETEC.Public.Extensions.StringExtensions.AesEncrypt(tokenObject.ToJson());
          }
        }
      }

      return filter;
    }

    protected override Filter CheckWritePermissions(string userId, Filter entity)
    {
      User user = GetUserById(userId);

      if (_roleManager.IsAdmin(user, null))
      {
        return entity;
      }

      // Uses the last permission list returned: null lets the write through, and a list without
      // update-filter throws.
      var rolePermissions = _roleManager.GetConfigurationPermissions(user.Id).Values.LastOrDefault();

      if (rolePermissions == null) { return entity; }
      else if (!rolePermissions.Contains("update-filter")) { throw new UserAccessDeniedException("User does not have permission to update."); }

      return entity;
    }

    /// <summary>
    /// With "A - Copy" and "A - Copy (1)" taken, the loop tries both and settles on "A - Copy (2)".
    /// </summary>
    protected override Filter CloneUpdates(string userId, ref Filter entity)
    {
      IList<Filter> filters = GetAll(userId);
      string name = entity.Name;
      string title = "{0} - Copy{1}".F(name, "");
      int attempt = 1;

      while (filters.FirstOrDefault(x => x.Name == title) != null)
      {
        title = "{0} - Copy{1}".F(name, " ({0})".F(attempt));
        attempt++;
      }

      entity.Name = title;
      return entity;
    }

    protected override string FriendlyName(Filter entity)
    {
      return entity.Name;
    }

    protected override void ScrubEntity(Filter entity)
    {
      entity.Name = entity.Name.Trim();
    }

    protected override IList<string> Validate(Filter entity)
    {
      List<string> errors = new List<string>();

      if (entity.Name.IsEmpty()) { errors.Add(Res.WmCannotBeNullOrBlank.F("Name")); }

      // Escaping and anchoring make this a case-insensitive exact match; a match with a different
      // Id means the name is taken.
      string filteredName = entity.Name.ToLower();
      var nameFilter = Builders<Filter>.Filter.Regex(c => c.Name,
          new BsonRegularExpression("^" + Regex.Escape(filteredName) + "$", "i"));
      var nameMatch = ProuDatabaseManager.GetByField<Filter>(nameFilter);

      if (nameMatch != null && nameMatch.Id != entity.Id)
      {
        errors.Add("'{0}' already exists.".F(nameMatch.Name));
      }

      return errors;
    }
  }
}
