using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Enumerable = System.Linq.Enumerable;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Halide;
using Microsoft.Extensions.Options;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.Core.Models.Search;
using Garmerio.Core.Models.EntityConfiguration;
using System.Runtime.CompilerServices;
#if !Isolated
using System.Transactions;
#endif
using Roles = Garmerio.API.Models.User.Role.UserRole;
using IsolationLevel = Garmerio.Core.Models.IsolationLevel;
using Microsoft.Extensions.Caching.Memory;
using NUglify.Helpers;

namespace Garmerio.API.Services {
  public interface IAssignmentService {
    Task<bool> ProcessAssignments(AssignItems assign, Core.Models.User user);

    Task<bool> ProcessCourseAssignments(AssignCourses assign, Core.Models.User user);

    Task<bool> ProcessArticleAssignments(AssignArticles assign, Core.Models.User user);

    Task ProcessAutoAssignments(Member member);

    Task Assign(Guid memberId, Guid? collectionId = null, Guid? courseId = null, Guid? articleId = null,
      DateTime? startDate = null, DateTime? dueDate = null, int? daysToComplete = null, Guid? userId = null);

    Task<ListResult<Assignment>> GetAssignments(Core.Models.User user, string type = "current", int start = 0,
      int? total = null);
  }
}
