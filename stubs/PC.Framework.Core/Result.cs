// Stand-in for the maker's PC.Framework.Core framework, which can't be had: one JSON envelope (message and data).
using Microsoft.AspNetCore.Mvc;

namespace PC.Framework.Core;

public static class Result
{
    public static IActionResult Ok() => Ok(null);

    public static IActionResult Ok(object data) => Ok(string.Empty, data);

    public static IActionResult Ok(string message, object data) => new OkObjectResult(new { message, data });

    public static IActionResult BadRequest(string message) => new BadRequestObjectResult(new { message, data = (object)null });
}
