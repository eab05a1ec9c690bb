/*
 * Serves HTTP GET endpoints for account recovery, sign-in and editing, each answering with an
 * APIResponse. The account flows cover token checks, login, signup, email change, username
 * recovery and password reset. The editing actions cover publishing, relationships, versions,
 * search, likes, settings, sessions, signatures, reports and cloning. Every action reaches its
 * work through the `services` collection inherited from RootController, and most start with an
 * `Authorized` check before a try/catch that routes exceptions into
 * `ResponseService.CreateErrorResponse`. The request-code flows store a six-digit code in the
 * cache under a string key, and the matching submit action rebuilds the same key, compares the
 * code and then deletes it. Where a model type is named only at runtime, the type is found by name
 * among the loaded assemblies and the generic service method is called through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Garmerio.API.Models;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Request;
using Garmerio.API.Models.History;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.Registration;
using Garmerio.API.Models.Interfaces;
using Garmerio.API.Models.Attributes;
using Garmerio.API.Services;
using Garmerio.Core;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using User = Garmerio.Core.Models.User;

namespace Garmerio.API.Controllers
{
    /// <summary>
    /// Every action is a GET and returns APIResponse directly, so status codes travel inside the
    /// response body's Status as well as through whatever ResponseService does with HttpContext.
    /// </summary>
    [ApiController]
    public class ActionController : RootController
    {
        /// <summary>
        /// All work goes through the injected service collection, which RootController exposes to
        /// the actions as `services`.
        /// </summary>
        public ActionController(IControllerServiceCollection services) : base(services)
        {
        }

        /// <summary>
        /// Answers with a user only when a token is present and UserService accepts it; every other
        /// case, including a missing token, gives the same AccessDenied response.
        /// </summary>
        [HttpGet("verifytoken")]
        public async Task<APIResponse> VerifyToken()
        {
            try
            {
                if (Token.HasValue)
                {
                    User currentUser = CurrentUser;
                    // The second argument is true only when no user has been resolved for this
                    // request yet, so verification is told whether a current user already exists.
                    User user = await services.UserService.VerifyToken<User>(Token.Value, currentUser == null);
                    if (user != null)
                    {
                        // A user already resolved for the request takes precedence; the user
                        // returned by verification is only a fallback for the response body.
                        if (currentUser == null)
                        {
                            currentUser = user;
                        }
                        return await services.ResponseService.CreateResponse(HttpContext, currentUser);
                    }
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Simple string parameters on a GET action are bound from the query string, so both
        /// credentials arrive as query values.
        /// </summary>
        [HttpGet("authenticate")]
        public async Task<APIResponse> Authenticate(string username, string password)
        {
            try
            {
                AuthResult<UserBase> result = await services.UserService.Authenticate<UserBase>(username, password);

                // A result without an access token counts as a failed login, the same as a null
                // result, and nothing is logged in either case.
                if (result == null || result.AccessToken == null)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                }

                // The UserLogin activity is written only after a successful login, with the
                // authenticated user's id given for both id arguments.
                await services.EntityService.SaveActivity((int)Core.Models.System.ActivityLogType.UserLogin, result.User.Id, result.User.Id);
                return await services.ResponseService.CreateResponse(result);
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Same flow as Authenticate, but the credential is a single Guid; a value that is not a
        /// valid Guid fails model binding before this code runs.
        /// </summary>
        [HttpGet("authwithtoken")]
        public async Task<APIResponse> AuthWithToken(Guid token)
        {
            try
            {
                AuthResult<UserBase> result = await services.UserService.AuthenticateWithToken<UserBase>(token);

                if (result == null || result.AccessToken == null)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                }

                await services.EntityService.SaveActivity((int)Core.Models.System.ActivityLogType.UserLogin, result.User.Id, result.User.Id);
                return await services.ResponseService.CreateResponse(result);
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Checks whether an encrypted email is free for the named user type and, if so, emails a
        /// six-digit signup code that is kept in the cache. Apart from the AlreadyExists case, the
        /// response is built by hand rather than through ResponseService.
        /// </summary>
        [HttpGet("signup-step-1")]
        public async Task<APIResponse> SignupStep1(string email, string type)
        {
            // Starts as a 400 so that the hand-built response always carries a status, even before
            // any branch below sets its own.
            APIResponse result = new APIResponse { Status = new Status { Code = 400, Message = "Request initialized." } };

            try
            {
                // The type is matched case-insensitively by simple name among the data types, and
                // the first match wins. A null `type` throws on ToLower; that exception lands in
                // the catch below and becomes the 500 response.
                Type typeObj = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();
                // The client sends the address encrypted with the symmetric key and IV from
                // settings, so validation runs only on the decrypted text.
                email = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);

                // An unknown type name and a malformed address both fall through to the same
                // "Invalid email address format" message.
                if (email.IsEmail() && typeObj != null)
                {
                    bool emailInUse = await services.UserService.EmailInUse(email, typeObj);

                    if (emailInUse)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                    }
                    else
                    {
                        // A 200 is set here, but one of the two branches below always replaces
                        // both the code and the message.
                        result.Status.Code = 200;
                        result.Status.Message = "Email " + email + " is available.";

                        // The cache entry doubles as a throttle: while a key exists for this
                        // address, no new code is generated or sent.
                        string cacheKey = "signup/" + email;
                        if (!services.CacheService.Exists(cacheKey))
                        {
                            // GetInt32(999999) yields a value from 0 to 999998, and the "000000"
                            // format pads it to six digits (for example 4521 becomes "004521").
                            // That keeps the code at the six-digit form the submit actions check
                            // for.
                            string code = RandomNumberGenerator.GetInt32(999999).ToString("000000");
                            NotificationsEmailSettings notificationsEmailSettings = await services.EntityService.GetSetting<NotificationsEmailSettings>();
                            // The code is cached with the SignUpCodeExpiration timeout before the
                            // email goes out. If SendEmail then throws, the entry stays, the catch
                            // returns 500, and requests for the same address hit the throttle
                            // branch until the entry expires.
                            services.CacheService.Add(cacheKey, code, (await services.EntityService.GetSetting<AdvancedTimeoutSettings>()).SignUpCodeExpiration);
                            // The SignUpCode.html template receives the code under the "code" key.
                            await services.EmailService.SendEmail("SignUpCode.html", email, null,
                                new Dictionary<string, object> { { "code", code } });

                            result.Status.Code = 200;
                            result.Status.Message = "Confirmation code sent to your email.";
                        }
                        else
                        {
                            // Returned while an earlier code for the same address is still cached.
                            result.Status.Code = 400;
                            result.Status.Message = "We have already sent a signup code via email. Please wait a few minutes before trying again.";
                        }
                    }
                }
                else
                {
                    result.Status.Code = 400;
                    result.Status.Message = "Invalid email address format.";
                }
            }
            catch (Exception ex)
            {
                // The exception itself is not passed on; the client sees only this fixed 500
                // message.
                result.Status.Code = 500;
                result.Status.Message = "Houston, we have a problem.";
            }

            return result;
        }

        /// <summary>
        /// Starts an email change for the signed-in user by mailing a code to the new address. The
        /// code is cached under a key that names both the current and the new address.
        /// </summary>
        [HttpGet("request-email-change")]
        public async Task<APIResponse> RequestEmailChange(string email, string type)
        {
            // The permission check comes before any decryption or lookup, so unauthorized callers
            // learn nothing about whether an address is in use.
            bool authorized = await Authorized("RequestEmailChange");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            // The type lookup and decryption sit outside any try block, so a failure here
            // propagates out of the action instead of becoming a status message.
            Type typeObj = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();
            email = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);

            if (email.IsEmail() && typeObj != null)
            {
                bool emailInUse = await services.UserService.EmailInUse(email, typeObj);

                if (emailInUse)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                }
                else
                {
                    // Only this inner part of the flow reports through a hand-built response; the
                    // earlier exits go through ResponseService.
                    APIResponse result = new APIResponse { Status = new Status() };
                    result.Status.Code = 400;
                    result.Status.Message = "Request initialized.";

                    try
                    {
                        string cacheKey = "changeemail/" + CurrentUser.Email + "/" + email;
                        if (!services.CacheService.Exists(cacheKey))
                        {
                            // The code is generated, padded and cached the same way as in
                            // SignupStep1, and it expires after the same SignUpCodeExpiration
                            // setting.
                            string code = RandomNumberGenerator.GetInt32(999999).ToString("000000");
                            NotificationsEmailSettings notificationsEmailSettings = await services.EntityService.GetSetting<NotificationsEmailSettings>();
                            services.CacheService.Add(cacheKey, code, (await services.EntityService.GetSetting<AdvancedTimeoutSettings>()).SignUpCodeExpiration);
                            // The ChangeEmail.html template is sent to the new address, not the
                            // current one, with the code under "code".
                            await services.EmailService.SendEmail("ChangeEmail.html", email, null,
                                new Dictionary<string, object> { { "code", code } });

                            result.Status.Code = 200;
                            result.Status.Message = "Confirmation code sent to your new email.";
                        }
                        else
                        {
                            result.Status.Code = 400;
                            result.Status.Message = "We have already sent a confirmation code to your new email. Please wait a few minutes before trying again.";
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Status.Code = 500;
                        result.Status.Message = "Houston, we have a problem.";
                    }

                    return result;
                }
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Completes an email change. It accepts only when the cached code for the current-address
        /// and new-address pair matches, and then saves the new address on the current user.
        /// </summary>
        [HttpGet("submit-email-change")]
        public async Task<APIResponse> SubmitEmailChange(string email, string code)
        {
            bool authorized = await Authorized("SubmitEmailChange");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            // Decrypted into its own variable; everything below uses `decryptedEmail`.
            string decryptedEmail = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);

            if (decryptedEmail.IsEmail())
            {
                // A null code makes `code?.Length == 6` false, so it is rejected here along with
                // codes that are not six characters or fail IsPureNumeric.
                if (code?.Length == 6 && code.IsPureNumeric())
                {
                    APIResponse result = new APIResponse { Status = new Status() };
                    result.Status.Code = 400;
                    result.Status.Message = "Request initialized.";

                    try
                    {
                        User user = CurrentUser;
                        // Must rebuild exactly the key written by RequestEmailChange, including
                        // the user's current address, or the lookup below reports the code as
                        // expired.
                        string cacheKey = "changeemail/" + user.Email + "/" + decryptedEmail;
                        if (services.CacheService.Exists(cacheKey))
                        {
                            // The comparison is plain string equality, so leading zeros matter:
                            // "004521" matches, but "4521" would already have failed the length
                            // check.
                            if (services.CacheService.Value<string>(cacheKey) == code)
                            {
                                // The key is deleted before the user is changed, so a code works
                                // only once. If Save then throws, the code is still gone and the
                                // caller gets the 500 message.
                                services.CacheService.Delete(cacheKey);
                                user.Email = decryptedEmail;
                                await services.UserService.Save(user);
                                // ClearUserCache runs only after the new address has been saved;
                                // here it is passed false, while ClearData passes true.
                                ClearUserCache(false);
                                result.Status.Code = 200;
                                result.Status.Message = "Email address changed.";
                            }
                            else
                            {
                                // A wrong code leaves the cache entry in place, and the key is
                                // handed to CountWrongCode before the mismatch is reported.
                                CountWrongCode(cacheKey);
                                result.Status.Code = 400;
                                result.Status.Message = "Invalid confirmation code.";
                            }
                        }
                        else
                        {
                            // A missing key is reported as expired, whether the code timed out or
                            // was never requested.
                            result.Status.Code = 400;
                            result.Status.Message = "Confirmation code has expired.";
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Status.Code = 500;
                        result.Status.Message = "Houston, we have a problem.";
                    }

                    return result;
                }
                else
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Looks up a user of the named type by address and emails that user's details, with a
        /// cache entry throttling repeats. No permission check is made, since the caller is not
        /// signed in.
        /// </summary>
        [HttpGet("request-username")]
        public async Task<APIResponse> RequestUsername(string email, string type)
        {
            Type typeObj = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();
            email = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);

            if (email.IsEmail() && typeObj != null)
            {
                // The user type is known only at runtime, so the generic GetByEmail<T> is found by
                // name on the concrete service type, closed over `typeObj` and invoked. The
                // returned Task<T> is handled as a plain Task.
                Task task = (Task)services.UserService.GetType().GetMethod("GetByEmail").MakeGenericMethod(typeObj).Invoke(services.UserService,
                    new object[] { email });
                await task;
                // The awaited Task's Result is read through reflection because T is not known at
                // compile time; the cast to User throws if the resolved type is not a User.
                User user =  (User)task.GetType().GetProperty("Result").GetValue(task);

                if (user != null)
                {
                    APIResponse result = new APIResponse { Status = new Status() };
                    result.Status.Code = 400;
                    result.Status.Message = "Request initialized.";

                    try
                    {
                        // While this entry exists, repeat requests for the same address are
                        // refused with the "already sent" message.
                        string cacheKey = "usernamerequest/" + email;
                        if (!services.CacheService.Exists(cacheKey))
                        {
                            string code = RandomNumberGenerator.GetInt32(999999).ToString("000000");
                            NotificationsEmailSettings notificationsEmailSettings = await services.EntityService.GetSetting<NotificationsEmailSettings>();
                            services.CacheService.Add(cacheKey, code, (await services.EntityService.GetSetting<AdvancedTimeoutSettings>()).SignUpCodeExpiration);
                            // Unlike the other flows, the template gets the user object as its
                            // model and no code dictionary.
                            await services.EmailService.SendEmail("RequestUsername.html", email, null, null, user);

                            result.Status.Code = 200;
                            result.Status.Message = "Your username has been emailed.";
                        }
                        else
                        {
                            result.Status.Code = 400;
                            result.Status.Message = "We have already sent your username to your email. Please wait a few minutes before trying again.";
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Status.Code = 500;
                        result.Status.Message = "Houston, we have a problem.";
                    }

                    return result;
                }
                // An address with no user of the given type gets NotFound, not the hand-built 400.
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Emails a password-reset code to an existing user of the named type and caches it under
        /// "passwordreset/" plus the address. A second request is refused while that entry is
        /// cached.
        /// </summary>
        [HttpGet("request-password-change")]
        public async Task<APIResponse> RequestPasswordChange(string email, string type)
        {
            Type typeObj = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();
            email = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);

            if (email.IsEmail() && typeObj != null)
            {
                Task task = (Task)services.UserService.GetType().GetMethod("GetByEmail").MakeGenericMethod(typeObj).Invoke(services.UserService,
                    new object[] { email });
                await task;
                // Resolved the same reflective way as in RequestUsername; a null user means the
                // address has no account of this type.
                User user = (User)task.GetType().GetProperty("Result").GetValue(task);

                if (user != null)
                {
                    APIResponse result = new APIResponse { Status = new Status() };
                    result.Status.Code = 400;
                    result.Status.Message = "Request initialized.";

                    try
                    {
                        string cacheKey = "passwordreset/" + email;
                        if (!services.CacheService.Exists(cacheKey))
                        {
                            string code = RandomNumberGenerator.GetInt32(999999).ToString("000000");
                            NotificationsEmailSettings notificationsEmailSettings = await services.EntityService.GetSetting<NotificationsEmailSettings>();
                            // Reset codes share the SignUpCodeExpiration timeout with the other
                            // code flows.
                            services.CacheService.Add(cacheKey, code, (await services.EntityService.GetSetting<AdvancedTimeoutSettings>()).SignUpCodeExpiration);
                            await services.EmailService.SendEmail("PasswordReset.html", email, null,
                                new Dictionary<string, object> { { "code", code } });

                            result.Status.Code = 200;
                            result.Status.Message = "Confirmation code sent to your email.";
                        }
                        else
                        {
                            result.Status.Code = 400;
                            result.Status.Message = "We have already sent a confirmation code to your email. Please wait a few minutes before trying again.";
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Status.Code = 500;
                        result.Status.Message = "Houston, we have a problem.";
                    }

                    return result;
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Finishes a password reset. The encrypted address and password are decrypted and
        /// validated, the code is matched against the cached one, and only then is the user loaded
        /// and the new password saved.
        /// </summary>
        [HttpGet("submit-password-change")]
        public async Task<APIResponse> SubmitPasswordChange(string email, string password, string code, string type)
        {
            Type typeObj = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();
            email = Secrets.Decrypt(email, services.Settings.SymmetricKey, services.Settings.InitVector);
            // The password is decrypted with the same key and IV as the address before its format
            // is checked.
            password = Secrets.Decrypt(password, services.Settings.SymmetricKey, services.Settings.InitVector);

            // A password that fails IsValidPasswordFormat gives the same BadRequest as a bad
            // address or unknown type.
            if (email.IsEmail() && password.IsValidPasswordFormat() && typeObj != null)
            {
                if (code?.Length == 6 && code.IsPureNumeric())
                {
                    APIResponse result = new APIResponse { Status = new Status() };
                    result.Status.Code = 400;
                    result.Status.Message = "Request initialized.";

                    try
                    {
                        // The key holds only the address, not the type, so it matches the key
                        // written by RequestPasswordChange for that address whatever type was used
                        // there.
                        string cacheKey = "passwordreset/" + email;
                        if (services.CacheService.Exists(cacheKey))
                        {
                            if (services.CacheService.Value<string>(cacheKey) == code)
                            {
                                // The user is fetched only after the code matches, so a wrong code
                                // never triggers a lookup.
                                Task task = (Task)services.UserService.GetType().GetMethod("GetByEmail").MakeGenericMethod(typeObj).Invoke(services.UserService,
                                    new object[] { email });
                                await task;
                                User user = (User)task.GetType().GetProperty("Result").GetValue(task);
                                if (user != null)
                                {
                                    // The key is removed before the save, so the same code cannot
                                    // reset the password a second time.
                                    services.CacheService.Delete(cacheKey);
                                    user.Password = password;
                                    await services.UserService.Save(user);
                                    result.Status.Code = 200;
                                    result.Status.Message = "Password changed.";
                                }
                                else
                                {
                                    // This early return skips the hand-built result, and the cache
                                    // entry is left in place because the delete above was not
                                    // reached.
                                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                                }
                            }
                            else
                            {
                                // As with email changes, a wrong code keeps the entry alive and
                                // hands the key to CountWrongCode.
                                CountWrongCode(cacheKey);
                                result.Status.Code = 400;
                                result.Status.Message = "Invalid confirmation code.";
                            }
                        }
                        else
                        {
                            result.Status.Code = 400;
                            result.Status.Message = "Confirmation code has expired.";
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Status.Code = 500;
                        result.Status.Message = "Houston, we have a problem.";
                    }

                    return result;
                }
                else
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Publishes an item, optionally with its descendants, and records the current user on the
        /// operation. It then clears the content cache and returns the item reloaded `levels` deep.
        /// </summary>
        [Authorize]
        [HttpGet("publish/{id}")]
        public async Task<APIResponse> Publish(Guid id, bool includeDescendants = false, int levels = 0)
        {
            bool authorized = await Authorized("Publish");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                // CurrentUser.Id is passed as the acting user; the content cache is cleared only
                // after the publish call completes.
                await services.ContentService.Publish(id, includeDescendants, CurrentUser.Id);
                services.ContentCacheService.ClearCacheItems();
                // The item is reloaded after publishing so the response reflects the new state;
                // `levels` defaults to 0.
                return await services.ResponseService.CreateResponse(HttpContext, await services.ContentService.GetById<Content>(id, levels: levels));
            }
            catch (Exception e)
            {
                // A KeyNotFoundException from either call is turned into NotFound; any other
                // exception is passed through unchanged.
                return await services.ResponseService.CreateErrorResponse(HttpContext, e is KeyNotFoundException ? new NotFoundException() : e);
            }
        }

        /// <summary>
        /// Mirrors Publish: unpublishes, clears the content cache and returns the reloaded item,
        /// with the same KeyNotFound-to-NotFound mapping.
        /// </summary>
        [Authorize]
        [HttpGet("unpublish/{id}")]
        public async Task<APIResponse> Unpublish(Guid id, bool includeDescendants = false, int levels = 0)
        {
            bool authorized = await Authorized("Unpublish");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                await services.ContentService.Unpublish(id, includeDescendants, CurrentUser.Id);
                services.ContentCacheService.ClearCacheItems();
                return await services.ResponseService.CreateResponse(HttpContext, await services.ContentService.GetById<Content>(id, levels: levels));
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e is KeyNotFoundException ? new NotFoundException() : e);
            }
        }

        /// <summary>
        /// Links a child entity under a parent. Both ids must resolve, or the result is NotFound.
        /// </summary>
        [Authorize]
        [HttpGet("addrelationship/{parentid}/{childid}")]
        public async Task<APIResponse> AddRelationship(Guid parentid, Guid childid)
        {
            bool authorized = await Authorized("AddRelationship");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                DataEntity parent = await services.EntityService.GetById<DataEntity>(parentid);
                DataEntity child = await services.EntityService.GetById<DataEntity>(childid);

                if (parent != null && child != null)
                {
                    // Each entity is saved before the link is added, and the content cache is
                    // cleared only after the relationship exists.
                    await services.EntityService.Save(parent);
                    await services.EntityService.Save(child);
                    await services.EntityService.AddRelationship(parent, child);
                    services.ContentCacheService.ClearCacheItems();
                    return await services.ResponseService.CreateResponse();
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Inverse of AddRelationship, with the same order of loading, saving, unlinking and
        /// clearing the cache.
        /// </summary>
        [Authorize]
        [HttpGet("removerelationship/{parentid}/{childid}")]
        public async Task<APIResponse> RemoveRelationship(Guid parentid, Guid childid)
        {
            bool authorized = await Authorized("RemoveRelationship");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                DataEntity parent = await services.EntityService.GetById<DataEntity>(parentid);
                DataEntity child = await services.EntityService.GetById<DataEntity>(childid);

                if (parent != null && child != null)
                {
                    await services.EntityService.Save(parent);
                    await services.EntityService.Save(child);
                    await services.EntityService.RemoveRelationship(parent, child);
                    services.ContentCacheService.ClearCacheItems();
                    return await services.ResponseService.CreateResponse();
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Moves an item from one parent to another by unlinking it from the old parent and then
        /// linking it under the new one. All three ids must resolve.
        /// </summary>
        [Authorize]
        [HttpGet("move/{id}/{fromparentid}/{toparentid}")]
        public async Task<APIResponse> Move(Guid id, Guid fromparentid, Guid toparentid)
        {
            bool authorized = await Authorized("Move");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                DataEntity item = await services.EntityService.GetById<DataEntity>(id);
                DataEntity fromparent = await services.EntityService.GetById<DataEntity>(fromparentid);
                DataEntity toparent = await services.EntityService.GetById<DataEntity>(toparentid);

                if (item != null && fromparent != null && toparent != null)
                {
                    await services.EntityService.Save(item);
                    await services.EntityService.Save(fromparent);
                    await services.EntityService.Save(toparent);
                    // The removal comes first, so if AddRelationship throws the item is left
                    // without either link and the exception becomes the error response.
                    await services.EntityService.RemoveRelationship(fromparent, item);
                    // The new link uses the "Children" property and a ParentChild relationship,
                    // with 9999 as the last argument.
                    await services.EntityService.AddRelationship(toparent, item, "Children", RelationshipType.ParentChild, 9999);
                    services.ContentCacheService.ClearCacheItems();
                    return await services.ResponseService.CreateResponse();
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns every stored version of one entity; the total passed to the response is the
        /// list's own count.
        /// </summary>
        [Authorize]
        [HttpGet("versions/{id}")]
        public virtual async Task<APIResponse> GetVersions(Guid id)
        {
            bool authorized = await Authorized("GetVersions");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                EntityList<DataEntity> results = await services.EntityService.GetAllVersions(id);
                return await services.ResponseService.CreateResponse(HttpContext, results, results.Count());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Restores a past version by loading it and saving it again as the current state under the
        /// current user.
        /// </summary>
        [Authorize]
        [HttpGet("versions/{id}/restore/{version}")]
        public virtual async Task<APIResponse> RestoreVersion(Guid id, Guid version)
        {
            bool authorized = await Authorized("RestoreVersion");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                DataEntity item = await services.EntityService.GetById<DataEntity>(id, version);
                if (item != null)
                {
                    // Saving the loaded version with `modifiedBy` is what makes it current; the
                    // content cache is cleared afterwards.
                    await services.EntityService.Save(item, modifiedBy: CurrentUser.Id);
                    services.ContentCacheService.ClearCacheItems();

                    // Settings types carry the SettingsObject attribute, and their own cache must
                    // be cleared as well so later GetSetting calls see the restored values.
                    if (item.GetType().GetCustomAttribute<SettingsObject>() != null)
                    {
                        services.EntityService.ClearSettingCache(item.GetType());
                    }

                    return await services.ResponseService.CreateResponse(HttpContext, item);
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns the chain of entities linking an item to a given ancestor, read from either
        /// draft or published content.
        /// </summary>
        [Authorize]
        [HttpGet("lineage/{id}/{ancestorid}")]
        public async Task<APIResponse> GetLineage(Guid id, Guid ancestorid)
        {
            bool authorized = await Authorized("GetLineage");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                // The UnpublishedHeader flag chooses draft content; without it, lineage is read
                // from published content.
                IContentService service = UnpublishedHeader ? services.ContentService : services.PublishedContentService;
                DataEntity item = await service.GetById<Content>(id);
                DataEntity ancestor = await service.GetById<Content>(ancestorid);

                if (item != null && ancestor != null)
                {
                    EntityList<DataEntity> chain = await service.GetLineage(item, ancestor);
                    return await services.ResponseService.CreateResponse(HttpContext, chain, chain.Count());
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Runs a weighted text search over one named type. `fields` is a comma list of "field" or
        /// "field:weight", each optionally prefixed "Type.". A query written as "field:text"
        /// overrides that list with the single field at weight 1.
        /// </summary>
        [Authorize]
        [HttpGet("search/{type}")]
        public async Task<APIResponse> Search(string type, string fields, string query, Guid? parentid = null, string parentproperty = null)
        {
            bool authorized = await Authorized("Search");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                IEnumerable<Type> types = Assemblies.GetDataTypes(Assemblies.GetAssemblies());
                Type typeObj = types.Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();

                // A missing query, or a type name with no match, is rejected before any parsing.
                if (typeObj == null || !query.HasValue())
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }

                List<SearchField> typeFields = new List<SearchField>();
                // A null `fields` throws here; the catch below turns that into an error response.
                string[] rawFields = fields.Split(',');
                // Example: the query "title: safety" matches with group 1 "title" and group 2 "
                // safety". The search then uses only "title:1" and the trimmed text "safety".
                // "title:" alone does not match, because ".+" needs at least one character, so it
                // is searched as typed.
                Match match = Regex.Match(query, @"^([a-zA-Z0-9]+):(.+)");

                if (match.Success)
                {
                    rawFields = new string[] { match.Groups[1].Value + ":1" };
                    query = match.Groups[2].Value.Trim();

                    // A prefix followed only by spaces, such as "title:   ", trims to nothing and
                    // is rejected.
                    if (!query.HasValue())
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                    }
                }

                foreach (string rawField in rawFields)
                {
                    string[] fieldInfo = rawField.Split(':');
                    // When there is no ":weight" part, the weight stays 1.
                    int weight = 1;
                    if (fieldInfo.Length == 2)
                    {
                        // If the weight part is not a number, TryParse sets `weight` to 0 rather
                        // than leaving it at 1, so "title:x" searches "title" at weight 0.
                        int.TryParse(fieldInfo[1], out weight);
                    }
                    string[] fieldTypes = fieldInfo[0].Split('.');
                    // "Course.title" gives searchType Course and field "title", and a plain
                    // "title" gives a null searchType. A three-part name such as "a.b.c" also
                    // gives a null searchType, and its field is "a".
                    Type searchType = fieldTypes.Length == 2 ? types.Where(t => t.Name.ToLower() == fieldTypes[0].ToLower()).FirstOrDefault() : null;
                    string fieldName = fieldTypes.Length == 2 ? fieldTypes[1].ToLower() : fieldTypes[0].ToLower();

                    // The field is checked case-insensitively against `typeObj`'s properties even
                    // when a different searchType was named, and fields that fail the check are
                    // dropped without error.
                    if (typeObj.GetProperties().Any(p => p.Name.ToLower() == fieldName))
                    {
                        typeFields.Add(new SearchField { Type = searchType, Field = fieldName, Weight = weight });
                    }
                }

                // The request fails only when every listed field was dropped.
                if (!typeFields.Any())
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }

                object service;
                // IsSubclassOf is false for Content itself, so a type named exactly Content is
                // routed to the entity services rather than the content services.
                if (typeObj.IsSubclassOf(typeof(Content)))
                {
                    service = UnpublishedHeader ? services.ContentService : services.PublishedContentService;
                }
                else
                {
                    service = UnpublishedHeader ? services.EntityService : services.PublishedEntityService;
                }

                // GetAll<T> is invoked reflectively with eleven positional arguments. These
                // include the list criteria and list settings built from the request, the parent
                // id and property, the query text and the parsed search fields, so the order here
                // must match the method's parameters.
                object resultTask = service.GetType().GetMethod("GetAll").MakeGenericMethod(typeObj).Invoke(service,
                    new object[] { services.ResponseService.GetListCriteria(typeObj, HttpContext, CurrentUser), APIParameters.GetListSettings(HttpContext),
                        false, parentid, null, parentproperty, null, query, typeFields, true, false });
                // The result object is awaited as a plain Task and then read through reflection,
                // since its generic type depends on `typeObj`.
                await (Task)resultTask;
                object results = resultTask.GetType().GetProperty("Result").GetValue(resultTask);
                EntityList<SearchResult> eResults = new EntityList<SearchResult>();

                // Each hit is copied into a typed list; when a parent id was given, editable hits
                // also get that id as ParentId so the client sees them in that parent's context.
                foreach (SearchResult result in (System.Collections.IEnumerable)results.GetType().GetProperty("SearchResults").GetValue(results))
                {
                    if (parentid.HasValue)
                    {
                        if (result.Entity is EditableContent)
                        {
                            ((EditableContent)result.Entity).ParentId = parentid;
                        }
                    }

                    eResults.Add(result);
                }

                // The response method is the first generic method on the response service with
                // three parameters, picked without checking its name. It is closed over
                // SearchResult and receives the context, the hits and TotalResults.
                Task<APIResponse> responseTask = (Task<APIResponse>)services.ResponseService.GetType().GetMethods().Where(m => m.IsGenericMethod && m.GetParameters().Length == 3).First()
                    .MakeGenericMethod(typeof(SearchResult)).Invoke(services.ResponseService, new object[] { HttpContext, eResults, (int)results.GetType().GetProperty("TotalResults").GetValue(results) });
                return await responseTask;
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns counts of draft and published courses, members and users. They are computed on
        /// the first call and then served from the cache.
        /// </summary>
        [Authorize]
        [HttpGet("statistics")]
        public async Task<APIResponse> Statistics()
        {
            bool authorized = await Authorized("Statistics");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                string cacheKey = "wtcache.statistics";
                // A null value means the figures have not been computed yet, or the cache entry is
                // gone.
                Stats stats = services.CacheService.Value<Stats>(cacheKey);

                if (stats == null)
                {
                    stats = new Stats()
                    {
                        NumCourses = await services.ContentService.GetCount<Course>(),
                        NumPublishedCourses = await services.PublishedContentService.GetCount<Course>(),
                        NumMembers = await services.UserService.GetCount<Member>(),
                        NumUsers = await services.UserService.GetCount<Models.User.User>(),
                    };

                    // Stored with AddPermanent and no expiry argument, unlike the timed code
                    // entries, so the counts are reused rather than recomputed.
                    services.CacheService.AddPermanent(cacheKey, stats);
                }

                return await services.ResponseService.CreateResponse(HttpContext, stats);
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// The four like/dislike endpoints differ only in which counter they touch and the step
        /// they pass, +1 or -1.
        /// </summary>
        [Authorize]
        [HttpGet("inclikes/{id}")]
        public async Task<APIResponse> IncrementLikes(Guid id)
        {
            return await UpdateInteraction(id, true, 1);
        }

        [Authorize]
        [HttpGet("declikes/{id}")]
        public async Task<APIResponse> DecrementLikes(Guid id)
        {
            return await UpdateInteraction(id, true, -1);
        }

        [Authorize]
        [HttpGet("incdislikes/{id}")]
        public async Task<APIResponse> IncrementDislikes(Guid id)
        {
            return await UpdateInteraction(id, false, 1);
        }

        [Authorize]
        [HttpGet("decdislikes/{id}")]
        public async Task<APIResponse> DecrementDislikes(Guid id)
        {
            return await UpdateInteraction(id, false, -1);
        }

        /// <summary>
        /// Applies a like or dislike step to an interactive entity. A dislike that takes a Post to
        /// the community threshold also marks the post, saves it and deletes it. All four endpoints
        /// share the "UpdateInteraction" permission.
        /// </summary>
        private async Task<APIResponse> UpdateInteraction(Guid id, bool like, int inc)
        {
            bool authorized = await Authorized("UpdateInteraction");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                DataEntity item = await services.EntityService.GetById<DataEntity>(id);

                // A missing item and an item that is not IInteractive both end in the BadRequest
                // below.
                if (item != null)
                {
                    if (item is IInteractive)
                    {
                        // The counter is adjusted in storage by field name; the `item` object in
                        // memory still holds the count loaded before this call.
                        await services.EntityService.AddToField(id, like ? "Likes" : "Dislikes", inc);
                        Post post = item as Post;
                        // The hide rule applies only to Posts, and only when the dislike count
                        // goes up; removing a dislike never triggers it.
                        if (post != null && !like && inc > 0)
                        {
                            CommunityModerationSettings commSettings = await services.EntityService.GetSetting<CommunityModerationSettings>();

                            // The loaded count plus `inc` matches the stored value after
                            // AddToField. For example, with 4 dislikes loaded, inc 1 and
                            // DislikeHideCount 5, 4 + 1 >= 5, so the post is marked and removed.
                            if (((IInteractive)item).Dislikes + inc >= commSettings.DislikeHideCount)
                            {
                                // The in-memory post is brought up to the new count and flagged
                                // before Save, so the stored post shows why it was hidden before
                                // Delete runs.
                                post.Dislikes += inc;
                                post.DislikeThresholdReached = true;
                                await services.EntityService.Save(post);
                                await services.EntityService.Delete(post);
                            }
                        }
                        services.ContentCacheService.ClearCacheItems();
                        return await services.ResponseService.CreateResponse();
                    }
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Restores a deleted entity on behalf of the current user and then clears the content
        /// cache.
        /// </summary>
        [Authorize]
        [HttpGet("undelete/{id}")]
        public async Task<APIResponse> Undelete(Guid id)
        {
            bool authorized = await Authorized("Undelete");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                await services.EntityService.Undelete(id, CurrentUser.Id);
                services.ContentCacheService.ClearCacheItems();
                return await services.ResponseService.CreateResponse();
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns every settings object in a named section. Properties marked AdminOnly are
        /// blanked for callers who are not admins. Each result is cached per user, and for callers
        /// who are not signed in it shares one key.
        /// </summary>
        [HttpGet("settings/{section}")]
        public async Task<APIResponse> GetSettings(string section)
        {
            try
            {
                EntityList<DataEntity> settings = new EntityList<DataEntity>();

                // Settings types are chosen when their SettingsObject section equals the requested
                // section, ignoring case.
                foreach (Type item in Assemblies.GetSettingsTypes(Assemblies.GetAssemblies()).Where(
                    t => t.GetCustomAttribute<SettingsObject>().Section.ToLower() == section.ToLower()))
                {
                    // The key ends with the user id when someone is signed in. Each user therefore
                    // gets a separately stripped copy, and everyone who is not signed in shares
                    // the key without a suffix.
                    string cacheKey = "wtcache.setting_" + item.Name + (CurrentUser != null ? "_" + CurrentUser.Id.ToString() : string.Empty);
                    DataEntity setting = services.CacheService.Value<DataEntity>(cacheKey);

                    if (setting != null)
                    {
                        settings.Add(setting);
                    }
                    else
                    {
                        // GetAll<T> for the settings type is called through reflection with null
                        // criteria and default flags, and only its Content list is used below.
                        MethodInfo method = services.EntityService.GetType().GetMethod("GetAll").MakeGenericMethod(item);
                        Task getTask = (Task)method.Invoke(services.EntityService, new object[] { null, null, false,
                            null, null, null, null, null, null, true, false });
                        await getTask;
                        dynamic response = getTask.GetType().GetProperty("Result").GetValue(getTask);

                        // Only the first stored entity of the type is taken; the loop exists just
                        // to read one element from the untyped enumerable.
                        foreach (DataEntity entity in response.GetType().GetProperty("Content").GetValue(response))
                        {
                            setting = entity;
                            break;
                        }

                        if (setting != null)
                        {
                            foreach (PropertyInfo prop in setting.GetType().GetProperties())
                            {
                                // Only non-admins see blanked values, and only for properties
                                // carrying AdminOnly.
                                if (prop.GetCustomAttribute<AdminOnly>() != null && !IsAdmin)
                                {
                                    if (prop.PropertyType.IsGenericType)
                                    {
                                        List<Type> types = new List<Type>();
                                        types.Add(typeof(EntityList<>));
                                        types.Add(typeof(EntityItem<>));
                                        types.Add(typeof(PropertyList<>));
                                        types.Add(typeof(PropertyItem<>));
                                        types.Add(typeof(PointerList<>));
                                        types.Add(typeof(PointerItem<>));

                                        // Generic wrappers of the six listed kinds become fresh
                                        // empty instances instead of null. Creating them through
                                        // Activator needs a parameterless constructor.
                                        if (types.Contains(prop.PropertyType.GetGenericTypeDefinition()))
                                        {
                                            prop.SetValue(setting, Activator.CreateInstance(prop.PropertyType));
                                            continue;
                                        }
                                    }

                                    prop.SetValue(setting, null);
                                }
                            }

                            settings.Add(setting);
                            // The already-stripped object is what gets cached under this caller's
                            // key, so later hits skip both the lookup and the stripping.
                            services.CacheService.AddPermanent(cacheKey, setting);
                        }
                    }
                }

                return await services.ResponseService.CreateResponse(HttpContext, settings, settings.Count());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Records a viewing session for a member. The session is created on the first call with
        /// the given id, and each later call moves its end time forward. Callers who are not
        /// members get BadRequest.
        /// </summary>
        [Authorize]
        [HttpGet("tracksession/{sessionid}/{id}/{rootId}")]
        public async Task<APIResponse> TrackSession(Guid sessionid, Guid id, Guid? rootId = null)
        {
            bool authorized = await Authorized("TrackSession");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            User user = CurrentUser;

            if (user is Member)
            {
                // No try block wraps this path, so failures from the session service propagate out
                // of the action.
                Session session = await services.CourseStatusService.GetSession(sessionid);

                if (session == null)
                {
                    session = new Session
                    {
                        Id = sessionid,
                        MemberId = user.Id.Value,
                        EntityId = id,
                        RootEntityId = rootId ?? id,
                        StartDate = DateTime.UtcNow
                    };
                }

                // Set on every call, including the first, so EndDate always records the latest
                // time the session was tracked.
                session.EndDate = DateTime.UtcNow;
                await services.CourseStatusService.SaveSession(session);
                return await services.ResponseService.CreateResponse();
            }
            else
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
            }
        }

        /// <summary>
        /// Records the current user's signature on an entity through SignatureService.
        /// </summary>
        [Authorize]
        [HttpGet("sign/{id}")]
        public async Task<APIResponse> Sign(Guid id)
        {
            bool authorized = await Authorized("Sign");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                await services.SignatureService.SignEntity(id, CurrentUser);
                return await services.ResponseService.CreateResponse();
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Fetches the signature that the current user made on an entity; a null result becomes
        /// NotFound.
        /// </summary>
        [Authorize]
        [HttpGet("signature/{id}")]
        public async Task<APIResponse> GetSignature(Guid id)
        {
            bool authorized = await Authorized("GetSignature");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                Signature sig = await services.SignatureService.GetSignature(id, CurrentUser.Id.Value);

                if (sig != null)
                {
                    return await services.ResponseService.CreateResponse(HttpContext, sig);
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Lists the distinct stored values of one property on a named type, optionally filtered by
        /// `search`, from draft or published data.
        /// </summary>
        [Authorize]
        [HttpGet("uniquevalues/{type}/{field}")]
        public async Task<APIResponse> GetUniqueValues(string type, string field, string search = null)
        {
            bool authorized = await Authorized("GetUniqueValues");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                IEnumerable<Type> types = Assemblies.GetDataTypes(Assemblies.GetAssemblies());
                Type typeObj = types.Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();

                // Type.GetProperty(string) is case-sensitive, so `field` must match the property
                // name exactly, unlike the case-insensitive matching in Search.
                if (typeObj == null || !field.HasValue() || typeObj.GetProperty(field) == null)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }

                IEntityService service = UnpublishedHeader ? services.EntityService : services.PublishedEntityService;
                // An array property is queried by its element type, so `string[]` becomes
                // `string`. For other types GetElementType returns null and the property type
                // itself is used, so `List<string>` stays `List<string>`.
                Type propType = typeObj.GetProperty(field).PropertyType.GetElementType() ?? typeObj.GetProperty(field).PropertyType;

                if (propType != null)
                {
                    // GetUniqueValues<T> is closed over that type and invoked reflectively with
                    // the owning type, the field name and the search text.
                    Task resultTask = (Task)service.GetType().GetMethod("GetUniqueValues").MakeGenericMethod(propType).Invoke(service, new object[]{
                        typeObj, field, search
                    });
                    await resultTask;
                    object result = resultTask.GetType().GetProperty("Result").GetValue(resultTask);
                    // Here the response method is chosen by name as well as by generic arity and
                    // three parameters. It is closed over the first generic argument of the
                    // returned collection, and that collection's Count property is used as the
                    // total.
                    MethodInfo method = services.ResponseService.GetType().GetMethods().Where(m => m.Name == "CreateResponse" && m.IsGenericMethod && m.GetParameters().Length == 3).FirstOrDefault()
                        .MakeGenericMethod(result.GetType().GetGenericArguments()[0]);
                    Task<APIResponse> responseTask = (Task<APIResponse>)method.Invoke(services.ResponseService, new object[] { HttpContext, result, (int)result.GetType().GetProperty("Count").GetValue(result) });
                    return await responseTask;
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Wipes learner activity data (quizzes, progress, responses, sessions, assignments,
        /// signatures) and clears the caches. It does this only when the LiveSite setting is false
        /// and the caller is authorized.
        /// </summary>
        [Authorize]
        [HttpGet("cleardata")]
        public async Task<APIResponse> ClearData()
        {
            // When LiveSite is true the endpoint answers NotFound before any permission check
            // runs.
            if (services.Configuration.GetValue<bool>("LiveSite"))
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }

            bool authorized = await Authorized("ClearData");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            // There is no try block here, so an error while clearing propagates out of the action.
            await services.EntityService.ClearData(new[] { typeof(Quiz), typeof(LessonProgress), typeof(CourseProgress), typeof(QuestionResponse), typeof(Session),
                typeof(Assignment), typeof(Signature) });
            // ClearUserCache is passed true here, unlike the false used after an email change.
            ClearUserCache(true);
            services.ContentCacheService.ClearCacheItems();
            return await services.ResponseService.CreateResponse();
        }

        /// <summary>
        /// Returns report generation times, loading them from the entity service only when the
        /// content cache holds none.
        /// </summary>
        [Authorize]
        [HttpGet("reporttimes")]
        public async Task<APIResponse> GetReportTimes()
        {
            bool authorized = await Authorized("GetReportTimes");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                EntityList<ReportTime> reportTimes = services.ContentCacheService.GetReportTimes();

                // A null from the cache means the times are not loaded yet; they are fetched and
                // stored back for later calls.
                if (reportTimes == null)
                {
                    reportTimes = await services.EntityService.GetReportGenerationTimes();
                    services.ContentCacheService.SetReportTimes(reportTimes);
                }

                return await services.ResponseService.CreateResponse(HttpContext, reportTimes, reportTimes.Count());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Regenerates one report, found by case-insensitive name among the report types, and
        /// passes the whole service collection to the report service.
        /// </summary>
        [Authorize]
        [HttpGet("refreshreport/{type}")]
        public async Task<APIResponse> RefreshReport(string type)
        {
            bool authorized = await Authorized("RefreshReport");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                Type typeObj = Assemblies.GetReportTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();

                if (typeObj != null)
                {
                    await services.ReportService.RefreshReport(typeObj, services);
                    return await services.ResponseService.CreateResponse();
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        /// <summary>
        /// Builds on GetReport, which does the permission check, and turns its result into CSV
        /// bytes adjusted by `utcoffset`. Any non-200 from GetReport, including AccessDenied, ends
        /// up as BadRequest.
        /// </summary>
        [Authorize]
        [HttpGet("downloadreport/{type}")]
        public async Task<APIResponse> DownloadReport(string type, int utcoffset = 0)
        {
            APIResponse response = await GetReport(type);

            if (response.Status.Code == 200)
            {
                ContentNameSettings contentNameSettings = await services.EntityService.GetSetting<ContentNameSettings>();

                // The CSV writer is generic, so it is closed over the first generic argument of
                // the report result's runtime type.
                Type genArg = response.Result.GetType().GetGenericArguments()[0];
                MethodInfo method = services.ReportService.GetType().GetMethod("DownloadReport").MakeGenericMethod(genArg);
                // DownloadReport is called synchronously and returns the file as a byte array; it
                // runs outside any try block.
                byte[] csv = (byte[])method.Invoke(services.ReportService, new object[] { response.Result, utcoffset, contentNameSettings });
                return await services.ResponseService.CreateResponse(HttpContext, csv);
            }

            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Loads a report by finding a retriever class named after the report type, running its
        /// Retrieve method on the request's query string and wrapping the result in a paged
        /// response.
        /// </summary>
        [Authorize]
        [HttpGet("report/{type}")]
        public async Task<APIResponse> GetReport(string type)
        {
            bool authorized = await Authorized("GetReport");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            Type typeObj = Assemblies.GetReportTypes(Assemblies.GetAssemblies()).Where(t => t.Name.ToLower() == type.ToLower()).FirstOrDefault();

            if (typeObj != null)
            {
                // The retriever is found by convention in the Reports.Retrievers namespace. Every
                // "Report" in the type name is replaced with "Retriever", so a type named
                // SalesReport looks for SalesRetriever.
                Type retrieverType = Assembly.GetExecutingAssembly().GetType(string.Format("{0}.{1}.{2}.{3}.{4}.{5}", "Garmerio", "API", "Services", "Reports",
                    "Retrievers", typeObj.Name.Replace("Report", "Retriever")));

                // A report type with no matching retriever class gives BadRequest.
                if (retrieverType != null)
                {
                    try
                    {
                        // The retriever is created with its parameterless constructor, and
                        // Retrieve receives the services and the raw query collection.
                        dynamic retriever = Activator.CreateInstance(retrieverType);
                        Task retrieveTask = (Task)retriever.GetType().GetMethod("Retrieve").Invoke(retriever, new object[] { services, HttpContext.Request.Query });
                        await retrieveTask;
                        object result = retrieveTask.GetType().GetProperty("Result").GetValue(retrieveTask);
                        // The result is expected to expose Content and TotalResults properties;
                        // the generic argument of its runtime type selects the CreateResponse
                        // overload.
                        object content = result.GetType().GetProperties().Where(p => p.Name == "Content").FirstOrDefault().GetValue(result);
                        object totalResults = result.GetType().GetProperty("TotalResults").GetValue(result);
                        // Here the overload is picked by name, by ContainsGenericParameters and by
                        // having three parameters.
                        MethodInfo method = services.ResponseService.GetType().GetMethods().Where(m => m.Name == "CreateResponse" && m.ContainsGenericParameters && m.GetParameters().Length == 3).FirstOrDefault()
                            .MakeGenericMethod(result.GetType().GetGenericArguments()[0]);
                        Task responseTask = (Task)method.Invoke(services.ResponseService, new object[] { HttpContext, content, totalResults });
                        await responseTask;
                        dynamic response = responseTask.GetType().GetProperty("Result").GetValue(responseTask);
                        return response;
                    }
                    catch (Exception e)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                    }
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
            }
            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        /// <summary>
        /// Duplicates an entity, optionally renamed and attached under a given parent, either
        /// during the request or in the background. In the background case the user is told of the
        /// outcome by notification.
        /// </summary>
        [Authorize]
        [HttpGet("clone/{id}")]
        public async Task<APIResponse> Clone(Guid id, string name = null, Guid? parentId = null, string parentProperty = null,
            RelationshipType parentRelationship = RelationshipType.ParentChild, bool background = false)
        {
            bool authorized = await Authorized("Clone");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            // Read once here, so the background task works from a captured Guid and not from
            // CurrentUser.
            Guid currentUserId = CurrentUser.Id.Value;
            IEntityService service = UnpublishedHeader ? services.EntityService : services.PublishedEntityService;

            if (background)
            {
                // The background work is fire-and-forget: the action returns success at once, and
                // the outcome reaches the user only through NotificationService.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        DataEntity clone = await service.CloneEntity(id, name, parentId, parentProperty, parentRelationship);

                        if (clone != null)
                        {
                            services.ContentCacheService.ClearCacheItems();
                            Content clonedContent = clone as Content;
                            // The content name is HTML-encoded before it goes into the message,
                            // and the link points to the edit route for the cloned item.
                            string message = clonedContent == null ? "Your duplicated item is ready." :
                                string.Format("<p>Your duplicated item, <a href=\"{1}\">\"{0}\"</a>, is ready.</p>", WebUtility.HtmlEncode(clonedContent.Name),
                                    services.ClientRoutes.EditUrl(clonedContent.Id.Value, null, null, null));
                            await services.NotificationService.SendNotification(currentUserId, "Your duplicated item is ready", message, clone);

                            return;
                        }

                        // Reached only when CloneEntity returned null, which leads to the failure
                        // notice.
                        Content failedContent = clone as Content;
                        await services.NotificationService.SendNotification(currentUserId, "There was an issue duplicating your item",
                            failedContent != null ? "<p>An issue occured while attempting to duplicate \"" + WebUtility.HtmlEncode(failedContent.Name) + "\".</p>" :
                            "<p>An issue occured while attempting to duplicate your item.</p>", clone);
                    }
                    catch
                    {
                        // Any exception inside the background task becomes a generic failure
                        // notification instead of reaching the caller.
                        await services.NotificationService.SendNotification(currentUserId, "There was an issue duplicating your item",
                            "<p>An issue occured while attempting to duplicate your item.</p>");
                    }
                });
            }
            else
            {
                try
                {
                    DataEntity clone = await service.CloneEntity(id, name, parentId, parentProperty, parentRelationship);
                    // The content cache is cleared before the null check, so it is cleared even
                    // when cloning produced nothing.
                    services.ContentCacheService.ClearCacheItems();

                    if (clone == null)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                    }
                }
                catch (Exception ex)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
                }
            }

            return await services.ResponseService.CreateResponse();
        }

        /// <summary>
        /// Returns one page of the current user's assignments for the requested view, which
        /// defaults to "current". The page bounds come from the request's start and total
        /// parameters.
        /// </summary>
        [Authorize]
        [HttpGet("learning-journey")]
        public async Task<APIResponse> GetLearningJourney(string type = "current")
        {
            bool authorized = await Authorized("GetLearningJourney");
            if (!authorized)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                string start = APIParameters.Start(HttpContext);
                string total = APIParameters.Total(HttpContext);
                int startIndex, startRecord, totalCount;
                // `startRecord` is read only when TryParse succeeds. A missing or non-numeric
                // start such as "abc" becomes 0.
                startIndex = start.HasValue() && int.TryParse(start, out startRecord) ? startRecord : 0;
                // A non-numeric or missing total becomes null, and "20" becomes 20; the null is
                // handed to the assignment service as the page size.
                int? totalCountQty = total.HasValue() && int.TryParse(total, out totalCount) ? totalCount : null;

                ListResult<Assignment> result = await services.AssignmentService.GetAssignments(CurrentUser, type, startIndex, totalCountQty);
                return await services.ResponseService.CreateResponse(HttpContext, result.Content, result.TotalResults);
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }
    }
}
