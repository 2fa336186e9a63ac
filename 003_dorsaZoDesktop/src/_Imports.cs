global using dorsaZo.Desktop;
global using dorsaZo.Desktop.Services;
global using Microsoft.AspNetCore.Components;
global using dorsaZo.Web.UI.Services;
