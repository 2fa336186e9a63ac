global using dorsaZo.Desktop;
global using dorsaZo.Desktop.Services;
global using Microsoft.Extensions.DependencyInjection;
global using Microsoft.Extensions.Hosting;
global using Microsoft.Extensions.Configuration;
global using dorsaZo.Web.UI.Services;
