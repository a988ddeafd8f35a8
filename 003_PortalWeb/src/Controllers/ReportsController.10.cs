using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Portal.Domain.Entities;
using Portal.Domain.Enums;
using Portal.Infrastructure.Data;
using Portal.Application.Services;

namespace Portal.Web.Controllers
{
    public partial class ReportsController : Controller
    {
    }
}
