// Shows the dashboard's web-push messages and opens the dashboard when one is clicked.
self.addEventListener("push", function (event) {
    var data = {};
    try { data = event.data ? event.data.json() : {}; } catch (e) { data = { title: "SelriTo", body: event.data && event.data.text() }; }
    event.waitUntil(self.registration.showNotification(data.title || "SelriTo", { body: data.body || "", data: { url: data.url || "./" } }));
});
self.addEventListener("notificationclick", function (event) {
    event.notification.close();
    event.waitUntil(clients.openWindow(event.notification.data && event.notification.data.url || "./"));
});
